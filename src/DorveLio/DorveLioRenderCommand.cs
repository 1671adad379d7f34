/*
 * Sends the active document to a running DorveLio Studio session: it sets the meter scale and
 * camera, connects, exports through DorveLioExport.outputDocument, then disconnects. Unlike the
 * update command, it passes an empty document name and shows no message when the connection fails.
 */
using System.Text;
using Rhino;
using Rhino.Commands;

namespace DorveLio
{
  public class DorveLioRenderCommand : Command
  {
    string Str { get; set; }

    public override string EnglishName
    {
      get
      {
        return "DorveLioRender";
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      double dMeterScale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);
      UnsafeNativeMethods.setMeterScale((float)dMeterScale);

      string activeViewName = "";
      // Uses the active viewport if it is a perspective view. Otherwise it takes the last
      // perspective viewport found among all views, or an empty name if there is none.
      if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
      {
        activeViewName = doc.Views.ActiveView.ActiveViewport.Name;
      }
      else
      {
        foreach (var view in doc.Views)
        {
          if (view.ActiveViewport.IsPerspectiveProjection)
            activeViewName = view.ActiveViewport.Name;
        }
      }
      UnsafeNativeMethods.setActiveCam(Encoding.UTF8.GetBytes(activeViewName));
      var version = RhinoApp.ExeVersion.ToString();
      // connect to ks studio
      bool isSuccess = UnsafeNativeMethods.connect(Encoding.UTF8.GetBytes(""), 8, 99, false, Encoding.UTF8.GetBytes(version));
      if (!isSuccess)
      {
        return Result.Failure;
      }
      else
      {
        // check if there is model in DorveLio. 
        var hadModel = UnsafeNativeMethods.hadModel();
        // LayerDatas is cleared only when the studio reports no model, so outputDocument then
        // starts from an empty collection.
        if (!hadModel)
          DorveLioCommand.DorveLioPlugin.Instance.LayerDatas.Clear();
        DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);
        UnsafeNativeMethods.disconnect();
        return Result.Success;
      }
    }
  }
}
