/*
 * Exports the active Rhino document to a .bip file chosen in a save dialog. RunCommand derives a
 * default name from the document, clears the plugin's shared LayerDatas, and shows the dialog. It
 * then drives the native writer in a fixed order: set the meter scale, open the file, let
 * DorveLioExport.outputDocument write the document, then close the file.
 */
using System;
using System.Text;
using System.Reflection;

using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace DorveLio
{ 
  public class DorveLioExportCommand : Command
  {
    string Str { get; set; }

    /// <summary>
    /// Calls the dialog's show method by reflection, choosing ShowDialog before Rhino 6 and
    /// ShowSaveDialog otherwise, and returns its bool result.
    /// </summary>
    public static bool ShowSaveDialogHelper(SaveFileDialog dlg)
    {
      Type type = dlg.GetType();
      MethodInfo method = null;
      if (RhinoApp.ExeVersion < 6)
      {
        // Rhino 5 uses ShowDialog
        method = type.GetMethod("ShowDialog");
      }
      else
      {
        // Rhino 6 uses ShowSaveDialog
        method = type.GetMethod("ShowSaveDialog");
      }
      return (bool)method.Invoke(dlg,
      BindingFlags.InvokeMethod | BindingFlags.Public,
      null, null, null);
    }

    public override string EnglishName
    {
      get
      {
        return "DorveLioExport";
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string defaultName = "Untitled.3dm";
      if (!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
        defaultName = RhinoDoc.ActiveDoc.Name;
      // Strips a trailing ".3dm" by dropping four characters, so "Part.3dm" becomes "Part", which
      // then gets ".bip" appended.
      if (defaultName.EndsWith("3dm"))
      {
        defaultName = defaultName.Remove(defaultName.Length - 4);
      }

      DorveLioCommand.DorveLioPlugin.Instance.LayerDatas.Clear();
      SaveFileDialog exportDialog = new SaveFileDialog()
      {
        Filter = "DorveLio Studio (.bip)|*.bip||",
        InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
        FileName = defaultName + ".bip",
        Title = "Export to .bip"
      };
      string filePath = "";

      if (ShowSaveDialogHelper(exportDialog))
      {
        filePath = exportDialog.FileName;
        if (!filePath.EndsWith(".bip"))
        {
          filePath = filePath.Insert(filePath.Length, ".bip");
        }

        // This is the factor from meters to model units, for example 1000 for a millimeter model.
        double dMeterScale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);
        UnsafeNativeMethods.setMeterScale((float)dMeterScale);
        UnsafeNativeMethods.openFile(Encoding.UTF8.GetBytes(filePath));
        DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);
        UnsafeNativeMethods.closeFile();
        return Result.Success;
      }
      else
      {
        return Result.Failure;
      }
    }
  }
}
