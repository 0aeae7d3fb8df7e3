using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    public static partial class Extensions
    {
        public static CorePoint ToCorePoint(this Point point)
        {
            return new CorePoint(point.X, point.Y);
        }

        public static CoreSize ToCoreSize(this Size size)
        {
            return new CoreSize(size.Width, size.Height);
        }

        /// <summary>
        /// The item, then what step gives for it, then for that, until step gives null.
        /// </summary>
        public static IEnumerable<T> Chain<T>(this T item, Func<T, T> step) where T : class
        {
            for (var current = item; current != null; current = step(current))
                yield return current;
        }

        /// <summary>
        /// The value, raised to minimum or lowered to maximum when it lies outside them.
        /// </summary>
        public static float GetBoundedValue(float minimum, float value, float maximum)
        {
            return Math.Max(minimum, Math.Min(value, maximum));
        }

        /// <summary>
        /// Copies the pixels into the target of the same size, converting between pixel models.
        /// </summary>
        public static void CopyPixels(this IBitmapData from, IBitmapData to)
        {
            ClientUnsafeExtensions.CopyBits(from, to);
        }

        /// <summary>
        /// A Win32 result other than zero (S_OK) is thrown as the exception it stands for.
        /// </summary>
        public static void AssertWin32ResultZero(this int result)
        {
            if (result != 0)
                Marshal.ThrowExceptionForHR(result);
        }
        /// <summary>
        /// Processes into the whole buffer (none when null).
        /// </summary>
        public static int Process(this IDeflateBase deflater, byte[] buffer, DeflaterFlushType flushType)
        {
            return deflater.Process(buffer, 0, buffer == null ? 0 : buffer.Length, flushType);
        }
    }
}
