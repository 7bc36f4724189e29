/*
 * Wraps three kernel32 calls (loading a native library, looking up an exported symbol by name, and
 * releasing the library) behind an interface, so callers only handle opaque IntPtr handles. The
 * Windows class forwards each explicit interface member to a private extern of the same name, and
 * the extern LoadLibrary returns IntPtr.Zero when loading fails.
 */
using System;
using System.Runtime.InteropServices;

namespace DorveLio
{
  public interface DllLoadUtils 
  {
    IntPtr LoadLibrary(string fileName);
    IntPtr GetProcAddress(IntPtr dllHandle, string name);
    void FreeLibrary(IntPtr handle);
  }

  public class DllLoadUtilsWindows : DllLoadUtils 
  {
    [DllImport("kernel32", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall, ExactSpelling=false, PreserveSig=true)]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", EntryPoint="FreeLibrary")]
    private static extern int FreeLibrary(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint="GetProcAddress")]
    private static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

    void DllLoadUtils.FreeLibrary(IntPtr handle) {
      FreeLibrary(handle);
    }

    IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name) {
      return GetProcAddress(dllHandle, name);
    }

    IntPtr DllLoadUtils.LoadLibrary(string fileName) {
      return LoadLibrary(fileName);
    }
  }
}
