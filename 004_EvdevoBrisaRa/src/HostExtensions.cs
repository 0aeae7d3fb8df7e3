using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Contains static helper methods used by the host client.
    /// </summary>
    public static class HostExtensions
    {
        /// <summary>
        /// Turns the specified string into a legal filename.
        /// </summary>
        /// <param name="fileName">The string to transform.</param>
        /// <returns>The transformed version of the string.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1308", Justification = "LEGACY")]
        public static string MakeValidFileName(this string fileName)
        {
            // Each forbidden character becomes '_' one for one, so the length never changes and
            // distinct inputs can map to the same name. Path separators are replaced too, so the
            // result cannot point into another folder.
            foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidFileNameChar, '_');

            return fileName;
        }

        /// <summary>
        /// Finds all children of the given type.
        /// </summary>
        /// <typeparam name="T">The type of child control to find.</typeparam>
        /// <param name="topControl">The parent control.</param>
        /// <returns>The controls of the specified type.</returns>
        public static IEnumerable<T> FindControls<T>(Control topControl) where T : class
        {
            // A null predicate means every control of type T matches.
            return FindControls<T>(topControl, null);
        }

        /// <summary>
        /// Finds all children of the given type that satisfy the conditions defined by the predicate.
        /// </summary>
        /// <typeparam name="T">The type of child control to find.</typeparam>
        /// <param name="topControl">The parent control.</param>
        /// <param name="predicate">The conditions which must be true for a control to be returned.</param>
        /// <returns>The controls of the specified type.</returns>
        public static IEnumerable<T> FindControls<T>(Control topControl, Predicate<T> predicate) where T : class
        {
            // The method is an iterator, so this check only runs when enumeration starts, not at
            // the call.
            Extensions.AssertArgumentNonNull(topControl);

            if (topControl.HasChildren)
            {
                // Children are yielded before their parent, depth first, so the top control comes
                // last if it matches.
                foreach (Control childControl in topControl.Controls)
                {
                    foreach (var childMatchingControl in FindControls<T>(childControl, predicate))
                        yield return childMatchingControl;
                }
            }

            var matchingControl = topControl as T;

            // The top control itself is included when it is a T, not only its descendants.
            if (matchingControl != null && (predicate == null || predicate(matchingControl)))
                yield return matchingControl;
        }
    }
}
