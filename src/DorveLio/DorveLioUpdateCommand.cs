/*
 * Connects to DorveLio Studio and pushes the active document into it, named after the Rhino file.
 * The meter scale and active camera are set before connecting. After a successful connect, the
 * layer data shared through the plugin instance is reset if the studio reports no model; the
 * document is then exported and the connection closed. If the connect fails, the user sees an
 * error message and nothing is exported.
 */
using System;
using System.Text;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;

namespace DorveLio
{
  public class DorveLioUpdateCommand : Command
  {
    string Str { get; set; }

    public override string EnglishName
    {
      get
      {
        return "DorveLioUpdate";
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string defaultName = "Untitled.3dm";
      if (!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
        defaultName = RhinoDoc.ActiveDoc.Name;
      // "Model.3dm" loses four characters to become "Model", and an unsaved document sends
      // "Untitled".
      if (defaultName.EndsWith("3dm"))
      {
        defaultName = defaultName.Remove(defaultName.Length - 4);
      }

      double dMeterScale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);
      UnsafeNativeMethods.setMeterScale((float)dMeterScale);

      string activeViewName = "";
      // Falls back to the last perspective viewport in the view list when the active one is not
      // perspective; the name stays empty if no viewport is perspective.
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
      // connect DorveLio Studio and update document
      bool isSuccess = UnsafeNativeMethods.connect(Encoding.UTF8.GetBytes(defaultName), 12, 99, true, Encoding.UTF8.GetBytes(version));
      if(!isSuccess)
      {
        Dialogs.ShowMessage("A connection error occurred. Please check your DorveLio Studio installation.", "DorveLio Studio plugin");
        return Result.Failure;
      }
      else
      {
        // check if there is model in DorveLio. 
        var hadModel = UnsafeNativeMethods.hadModel();
        if (!hadModel)
          DorveLioCommand.DorveLioPlugin.Instance.LayerDatas.Clear();
        // export document
        DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);
        UnsafeNativeMethods.disconnect();
        return Result.Success;
      }
    }
  }
}
