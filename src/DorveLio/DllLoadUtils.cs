using System;

namespace DorveLio
{
  /// <summary>
  /// Dynamic library load helpers, one implementation for each platform.
  /// </summary>
  public interface DllLoadUtils
  {
    IntPtr LoadLibrary(string fileName);

    IntPtr GetProcAddress(IntPtr dllHandle, string name);

    void FreeLibrary(IntPtr handle);
  }
}
