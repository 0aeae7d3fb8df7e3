/*
 * Adds Func delegates taking five and six arguments, with the return type first.
 */
namespace Evdevo.BrisaRa
{
  public delegate T Func<T, U, V, W, X, Y>( U arg1, V arg2, W arg3, X arg4, Y arg5 );
  public delegate T Func<T, U, V, W, X, Y, Z>( U arg1, V arg2, W arg3, X arg4, Y arg5, Z arg6 );
}
