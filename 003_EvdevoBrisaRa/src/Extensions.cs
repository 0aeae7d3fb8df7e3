using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// General helpers that every part calls; the parts add their own in the other partial files.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Returns the value, or throws ArgumentNullException when it is null.
        /// </summary>
        public static T AssertArgumentNonNull<T>(this T value)
        {
            if (value == null)
                throw new ArgumentNullException(typeof(T).Name);

            return value;
        }

        /// <summary>
        /// Returns the value, or throws InvalidOperationException when it is null.
        /// </summary>
        public static T AssertNonNull<T>(this T value)
        {
            if (value == null)
                throw new InvalidOperationException("Unexpected null " + typeof(T).Name);

            return value;
        }

        public static void AssertTrue(this bool value)
        {
            if (!value)
                throw new InvalidOperationException("Assertion failed");
        }

        public static void AssertFalse(this bool value)
        {
            (!value).AssertTrue();
        }

        /// <summary>
        /// Disposes the object, ignoring a null one and any exception it throws.
        /// </summary>
        public static void DisposeQuietly(this IDisposable disposable)
        {
            if (disposable != null)
                ((Proc)disposable.Dispose).Try();
        }

        /// <summary>
        /// Disposes what the variable holds and clears it.
        /// </summary>
        public static void DisposeQuietly<T>(ref T disposable) where T : class, IDisposable
        {
            var value = disposable;
            disposable = null;
            value.DisposeQuietly();
        }

        /// <summary>
        /// Runs the procedure; an exception is traced and swallowed. True when it ran through.
        /// </summary>
        public static bool Try(this Proc proc)
        {
            try
            {
                proc();
                return true;
            }
            catch (Exception ex)
            {
                TypeTrace<Proc>.TraceException(ex);
                return false;
            }
        }

        /// <summary>
        /// The function's result on the value, or the default when the value is null.
        /// </summary>
        public static TResult SafeNav<T, TResult>(this T value, Func<T, TResult> func)
        {
            return value == null ? default(TResult) : func(value);
        }

        public static void SafeNav<T>(this T value, Proc<T> proc)
        {
            if (value != null)
                proc(value);
        }

        /// <summary>
        /// SafeNav that also gives the default when the function throws.
        /// </summary>
        public static TResult TrySafeNav<T, TResult>(this T value, Func<T, TResult> func)
        {
            try
            {
                return value.SafeNav(func);
            }
            catch (Exception ex)
            {
                TypeTrace<T>.TraceException(ex);
                return default(TResult);
            }
        }

        public static T As<T>(this object value) where T : class
        {
            return value as T;
        }

        public static T To<T>(this object value)
        {
            return (T)value;
        }

        /// <summary>
        /// The value for the key, or the default when the dictionary lacks it.
        /// </summary>
        public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        public static KeyValuePair<TKey, TValue> CreateKeyValuePair<TKey, TValue>(TKey key, TValue value)
        {
            return new KeyValuePair<TKey, TValue>(key, value);
        }

        /// <summary>
        /// The number, or 0 when the text is null or not a number.
        /// </summary>
        public static long TryParseInt64(this string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }

        public static bool TryParseBool(this string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        public static double TryParseDouble(this string value)
        {
            double result;
            return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Combines the seed with each value's hash code; null values count as 0.
        /// </summary>
        public static int GetCombinedHashCode(int seed, params object[] values)
        {
            int hashCode = seed;

            if (values != null)
                foreach (var value in values)
                    hashCode = unchecked(hashCode * 31 + (value == null ? 0 : value.GetHashCode()));

            return hashCode;
        }

        public static int GetCombinedHashCode(this object[] values)
        {
            return GetCombinedHashCode(0, values);
        }

        /// <summary>
        /// True when both are null, or both hold equal items in the same order.
        /// </summary>
        public static bool ListEquals<T>(this IList<T> list, IList<T> otherList)
        {
            if (list == null || otherList == null)
                return list == null && otherList == null;

            return list.SequenceEqual(otherList);
        }

        public static void RaiseEvent<T>(this EventHandler<T> handler, object sender, T eventArgs) where T : EventArgs
        {
            if (handler != null)
                handler(sender, eventArgs);
        }

        public static void RaiseEvent(this EventHandler handler, object sender, EventArgs eventArgs)
        {
            if (handler != null)
                handler(sender, eventArgs);
        }

        public static int DivUp(this int value, int divisor)
        {
            return (value + divisor - 1) / divisor;
        }
    }
}
