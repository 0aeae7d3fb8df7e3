using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Factories for System.Lazy&lt;T&gt;.
    /// </summary>
    public static partial class Lazy
    {
        public static System.Lazy<T> Create<T>(Func<T> valueFactory)
        {
            return new System.Lazy<T>(() => valueFactory(), LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// A lazy whose value is already there.
        /// </summary>
        public static System.Lazy<T> CreateResolved<T>(T value)
        {
            System.Lazy<T> lazy = new System.Lazy<T>(() => value, LazyThreadSafetyMode.None);
            System.GC.KeepAlive(lazy.Value);
            return lazy;
        }
    }
}
