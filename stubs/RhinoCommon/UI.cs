// Stand-in for Rhino's API (RhinoCommon): its dialogs, asked and answered on the console.
using System;
using System.IO;

namespace Rhino.UI
{
  public class SaveFileDialog
  {
    public string Filter { get; set; }
    public string InitialDirectory { get; set; }
    public string FileName { get; set; }
    public string Title { get; set; }

    /// <summary>
    /// Reads one line: Enter keeps the suggested FileName, a name or path replaces it (a relative
    /// one lands in InitialDirectory), and the end of input cancels.
    /// </summary>
    public bool ShowSaveDialog()
    {
      Console.Write("{0} [{1}]: ", Title, FileName);
      string answer = Console.ReadLine();
      if (answer == null) return false;
      if (answer.Trim().Length > 0) FileName = answer.Trim();
      FileName = Path.GetFullPath(Path.Combine(InitialDirectory ?? "", FileName));
      return true;
    }
  }

  public static class Dialogs
  {
    public static void ShowMessage(string message, string title)
    {
      Console.WriteLine(title + ": " + message);
    }
  }
}
