/*
 * Maps the DllLoadUtils library-loading interface onto the Windows kernel32 functions LoadLibrary,
 * GetProcAddress and FreeLibrary through P/Invoke, with each interface member passing its
 * arguments through unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace DorveLio
{
  /// <summary>
  /// Specialization of dynamic library load helpers for Windows.
  /// </summary>
  public class DllLoadUtilsWindows : DllLoadUtils
  {
    [DllImport("kernel32", EntryPoint = "LoadLibrary")]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
    private static extern int FreeLibrary(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
    private static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

    /// <summary>
    /// This is an explicit interface implementation, so it is reachable only through a DllLoadUtils
    /// reference, and the kernel32 return code is discarded.
    /// </summary>
    void DllLoadUtils.FreeLibrary(IntPtr handle)
    {
      FreeLibrary(handle);
    }

    IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
    {
      return GetProcAddress(dllHandle, name);
    }

    IntPtr DllLoadUtils.LoadLibrary(string fileName)
    {
      return LoadLibrary(fileName);
    }

  }
}
