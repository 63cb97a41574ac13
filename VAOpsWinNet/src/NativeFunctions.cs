/*
 * Passes two cdecl function pointers, in a sequential struct, between native and managed code so
 * managed code can read and write named option values.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VAOpsWinNet
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void SetValueDelegate([MarshalAs(UnmanagedType.LPStr)] String name, object value);

  /// <summary>
  /// TryGetValue reports whether the ANSI-marshalled name had a value and returns it through out.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate bool TryGetValueDelegate([MarshalAs(UnmanagedType.LPStr)] String name, out object value);

  [StructLayout(LayoutKind.Sequential)]
  [Obfuscation]
  public struct NativeFunctions
  {
    [MarshalAs(UnmanagedType.FunctionPtr)]
    public TryGetValueDelegate TryGetValue;
    [MarshalAs(UnmanagedType.FunctionPtr)]
    public SetValueDelegate SetValue;
  }
}
