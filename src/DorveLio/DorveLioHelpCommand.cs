/*
 * Opens the plugin's help page in the system browser. On Windows it uses shell execution, while on
 * Linux and macOS the URL is passed as an argument to /usr/bin/open without shell execution.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;

namespace DorveLio
{
  public class DorveLioHelpCommand : Command
  {
    string Str { get; set; }

    public override string EnglishName
    {
      get
      {
        return "DorveLioHelp";
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string url = "https://www.render-help.example/rhino/";
      ProcessStartInfo psInfo = new ProcessStartInfo { FileName = url, UseShellExecute = true };
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        psInfo.UseShellExecute = true;
      }
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
      {
        psInfo.FileName = "/usr/bin/open";
        psInfo.Arguments = url;
        psInfo.UseShellExecute = false;
      }
      // Returns Success once the process start is requested, without checking the launched
      // process.
      Process.Start(psInfo);
      return Result.Success;
    }
  }
}
