/*
 * Delegates returning void that take zero to five arguments, plus ProcRefLast, whose last
 * parameter is passed by reference.
 */
namespace Evdevo.BrisaRa
{
    public delegate void Proc();
    public delegate void ProcRefLast<T, U>(T t, ref U u);
    public delegate void Proc<T>(T arg1);
    public delegate void Proc<T, U>(T arg1, U arg2);
    public delegate void Proc<T, U, V>(T arg1, U arg2, V arg3);
    public delegate void Proc<T, U, V, W>(T arg1, U arg2, V arg3, W arg4);
    public delegate void Proc<T, U, V, W, X>(T arg1, U arg2, V arg3, W arg4, X arg5);
}
