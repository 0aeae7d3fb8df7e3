/*
 * Declares generic delegate shapes that return an IntPtr handle through an out parameter alongside
 * a bool or int result, with the name telling whether that out parameter comes first or last.
 */
using System;

namespace Evdevo.BrisaRa
{
    public delegate bool FuncOutFirstBool<T, U>(out IntPtr handle, T t, U u);

    public delegate int FuncOutFirstInt<T, U, V, W, X>(out IntPtr handle, T t, U u, V v, W w, X x);

    public delegate bool FuncOutLastBool<T, U>(T t, U u, out IntPtr handle);

    /// <summary>
    /// These overloads differ only in how many typed arguments come before the out handle.
    /// </summary>
    public delegate bool FuncOutLastBool<T, U, V>(T t, U u, V v, out IntPtr handle);

    public delegate bool FuncOutLastBool<T, U, V, W>(T t, U u, V v, W w, out IntPtr handle);

    public delegate bool FuncOutLastBool<T, U, V, W, X>(T t, U u, V v, W w, X x, out IntPtr handle);

    public delegate int FuncOutLastInt<T, U, V>(T t, U u, V v, out IntPtr handle);

    public delegate int FuncOutLastInt<T, U, V, W>(T t, U u, V v, W w, out IntPtr handle);
}
