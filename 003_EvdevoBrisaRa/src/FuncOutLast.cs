/*
 * Function delegates with four or five inputs whose last parameter is an out value.
 */
namespace Evdevo.BrisaRa
{
    public delegate TResult FuncOutLast<T, U, V, W, TOut, TResult>(T t, U u, V v, W w, out TOut o);
    public delegate TResult FuncOutLast<T, U, V, W, X, TOut, TResult>(T t, U u, V v, W w, X x, out TOut o);
}
