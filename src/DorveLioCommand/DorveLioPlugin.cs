using System;
using Rhino;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.PlugIns;


namespace DorveLioCommand
{
  /// <summary>
  /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
  /// class. DO NOT create instances of this class yourself. It is the
  /// responsibility of Rhino to create an instance of this class.</para>
  /// </summary>
  public class DorveLioPlugin : PlugIn
  {
    // Mapping layerID to LayerData
    public System.Collections.Generic.Dictionary<System.Guid, LayerData> LayerDatas;

    // Mapping instance definition to the relative index of the definition's objs
    public System.Collections.Generic.Dictionary<System.Guid, int> instanceMap;

    // Mapping nurbs object to the indices of the instance definition's objects that it represents
    public System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<int>> nurbsInstanceMap;

    public static DorveLioPlugin Instance
    {
      get; private set;
    }

    private bool DllLoaded {
      get;
    }

    public DorveLioPlugin()
    {
      // A failed library load is only reported, and loading continues. Instance and the maps are
      // set either way.
      this.DllLoaded = DorveLio.UnsafeNativeMethods.setup();
      if(!this.DllLoaded)
      {
        Rhino.RhinoApp.Write("Unable to load the DorveLio Studio connection library. Please check your plugin installation.");
        Rhino.RhinoApp.WriteLine();
      }
      Instance = this;   
      LayerDatas = new System.Collections.Generic.Dictionary<System.Guid, LayerData>();
      instanceMap = new System.Collections.Generic.Dictionary<System.Guid, int>();
      nurbsInstanceMap = new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<int>>();
    }

    /// <summary>
    /// dir must end with a path separator, since the file name is added straight after it. Delete
    /// errors are ignored so that a locked or protected file cannot stop the plug-in from loading.
    /// </summary>
    private void removeRuiFromDir(string dir)
    {
      var sb = new System.Text.StringBuilder();
      sb.Append(dir);
      sb.AppendFormat("{0}.rui", this.Assembly.GetName().Name); // purposely not putting version number here

      string filename = sb.ToString();
      if (System.IO.File.Exists(filename))
      {
        try { System.IO.File.Delete(filename); }
        catch { }
      }
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      // The cleanup runs only on first load or when the stored version differs, with case ignored.
      string last_version = Settings.GetString("PlugInVersion", null);
      if (!string.IsNullOrEmpty(last_version) && string.Compare(Version, last_version, StringComparison.OrdinalIgnoreCase) == 0)
        // version hasn't changed
        return LoadReturnCode.Success;

      // Throws if the assembly has no GuidAttribute. The id is part of the plug-in folder names
      // below.
      var attr = (GuidAttribute)this.Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];
      var plugin_id = attr.Value;

      var sb = new System.Text.StringBuilder();
      // The same file name is removed from three locations: the shared install folder, the
      // per-user UI folder and the per-user settings folder.
      sb.Append(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles));
      sb.Append("\\McNeel\\Rhinoceros\\8.0\\Plug-ins\\");
      sb.Append($"{this.Assembly.GetName().Name} ({plugin_id})\\");
      removeRuiFromDir(sb.ToString());
      sb.Clear();

      sb.Append(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
      sb.Append("\\McNeel\\Rhinoceros\\8.0\\UI\\Plug-ins\\");
      removeRuiFromDir(sb.ToString());
      sb.Clear();

      sb.Append(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
      sb.Append("\\McNeel\\Rhinoceros\\8.0\\Plug-ins\\");
      sb.Append($"{this.Assembly.GetName().Name} ({plugin_id})\\settings\\");
      removeRuiFromDir(sb.ToString());
      

      // The version is stored only after the deletions, so a load that fails earlier will try the
      // cleanup again next time.
      Settings.SetString("PlugInVersion", Version);
      return LoadReturnCode.Success;

    }

    public override PlugInLoadTime LoadTime
    {
      get
      {
        // Loading at startup makes the version check run in every session.
        return Rhino.PlugIns.PlugInLoadTime.AtStartup;
      }
    }
  }
}
