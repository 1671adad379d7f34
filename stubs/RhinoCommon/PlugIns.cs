// Stand-in for Rhino's API (RhinoCommon): commands and plug-ins, and their loading as Rhino does it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;

namespace Rhino.Commands
{
  public enum Result { Success, Cancel, Failure }

  public enum RunMode { Interactive, Scripted }

  public abstract class Command
  {
    // The loaded commands by the name typed at the command prompt.
    internal static readonly Dictionary<string, Command> Loaded = new Dictionary<string, Command>();

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc)
    {
      return RunCommand(doc, RunMode.Interactive);
    }
  }
}

namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success, ErrorShowDialog }

  public enum PlugInLoadTime { WhenNeeded, AtStartup }

  public abstract class PlugIn
  {
    PersistentSettings settings;

    public PersistentSettings Settings
    {
      get
      {
        if (settings == null)
        {
          string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
          settings = new PersistentSettings(Path.Combine(folder, "RhinoStandIn", Assembly.GetName().Name + ".settings"));
        }
        return settings;
      }
    }

    public System.Reflection.Assembly Assembly { get { return GetType().Assembly; } }

    public string Version { get { return Assembly.GetName().Version.ToString(); } }

    public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }

    protected virtual LoadReturnCode OnLoad(ref string errorMessage)
    {
      return LoadReturnCode.Success;
    }

    /// <summary>
    /// Loads a plug-in file as Rhino does: creates its PlugIn class and one of each of its
    /// commands, then runs OnLoad and reports the error message that it gives.
    /// </summary>
    public static PlugIn LoadPlugIn(string path)
    {
      Type[] types = System.Reflection.Assembly.LoadFrom(path).GetExportedTypes();
      PlugIn plugIn = (PlugIn)Activator.CreateInstance(types.Single(type => type.IsSubclassOf(typeof(PlugIn))));
      foreach (Type type in types.Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
      {
        Command command = (Command)Activator.CreateInstance(type);
        Command.Loaded[command.EnglishName] = command;
      }
      string message = "";
      if (plugIn.OnLoad(ref message) != LoadReturnCode.Success || !string.IsNullOrEmpty(message))
        Console.WriteLine("Unable to load " + path + ": " + message);
      return plugIn;
    }
  }
}
