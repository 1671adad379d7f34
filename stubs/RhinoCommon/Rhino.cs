// Stand-in for Rhino's API (RhinoCommon): Rhino, the program that loads the plug-in, does not run
// here. It holds what the plug-in calls and what a host needs to build a document, load the
// plug-in and run its commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects.Tables;

namespace Rhino
{
  public enum UnitSystem { Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

  public static class RhinoMath
  {
    // Millimeters in one unit of each UnitSystem, in the order of the enum.
    static readonly double[] millimeters = { 1, 10, 1000, 1000000, 25.4, 304.8 };

    /// <summary>The factor that turns a length in one unit into the other.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
      return millimeters[(int)from] / millimeters[(int)to];
    }
  }

  public static class RhinoApp
  {
    public static int ExeVersion { get { return 8; } }

    public static void Write(string message) { Console.Write(message); }

    public static void WriteLine() { Console.WriteLine(); }

    /// <summary>
    /// Runs a command typed by its English name on the active document; true when it succeeds.
    /// </summary>
    public static bool RunScript(string script)
    {
      Command command;
      if (!Command.Loaded.TryGetValue(script.Trim(), out command))
      {
        Console.WriteLine("Unknown command: " + script);
        return false;
      }
      return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
    }
  }

  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; set; }
    public string Name { get; set; }
    public UnitSystem ModelUnitSystem { get; set; }
    public ViewTable Views { get; } = new ViewTable();
    public NamedViewTable NamedViews { get; } = new NamedViewTable();
    public LayerTable Layers { get; } = new LayerTable();
    public ObjectTable Objects { get; } = new ObjectTable();
    public BitmapTable Bitmaps { get; } = new BitmapTable();
  }

  /// <summary>
  /// A plug-in's settings, kept in a file of key=value lines so that they last from one start to
  /// the next.
  /// </summary>
  public class PersistentSettings
  {
    readonly string path;
    readonly Dictionary<string, string> values = new Dictionary<string, string>();

    internal PersistentSettings(string path)
    {
      this.path = path;
      if (!File.Exists(path)) return;
      foreach (string line in File.ReadAllLines(path))
      {
        int split = line.IndexOf('=');
        if (split > 0) values[line.Substring(0, split)] = line.Substring(split + 1);
      }
    }

    public string GetString(string key, string defaultValue)
    {
      string value;
      return values.TryGetValue(key, out value) ? value : defaultValue;
    }

    public void SetString(string key, string value)
    {
      values[key] = value;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
    }
  }
}
