/*
 * Opens, searches and closes shared libraries on Linux through dlopen, dlsym and dlclose from
 * libdl.so.2. Each interface method passes its arguments straight through, so a failed load or
 * lookup returns IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;

namespace DorveLio
{
  /// <summary>
  /// Specialization of dynamic library load helpers for Linux.
  /// </summary>
  public class DllLoadUtilsLinux : DllLoadUtils
  {
    /// <summary>
    /// RTLD_NOW resolves every symbol at load time, so dlopen fails at once.
    /// </summary>
    const int RTLD_NOW = 2;

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fileName, int flags);

    [DllImport("libdl.so.2")]
    private static extern int dlclose(IntPtr handle);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlsym(IntPtr handle, string symbol);

    void DllLoadUtils.FreeLibrary(IntPtr handle)
    {
      dlclose(handle);
    }

    IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
    {
      return dlsym(dllHandle, name);
    }

    IntPtr DllLoadUtils.LoadLibrary(string fileName)
    {
      return dlopen(fileName, RTLD_NOW);
    }
  }
}
