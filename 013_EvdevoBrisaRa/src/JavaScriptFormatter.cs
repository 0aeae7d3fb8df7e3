/*
 * Format provider that lets string.Format render an argument given the "js" format specifier
 * through ToClientString; any other specifier falls back to ToString, or to an empty string when
 * the argument is null.
 */
using System;

namespace Evdevo.BrisaRa
{
    public class JavaScriptFormatter : IFormatProvider, ICustomFormatter
    {
        /// <summary>
        /// The constructor is private, so callers use the shared Default instance.
        /// </summary>
        JavaScriptFormatter()
        {
        }

        public object GetFormat(Type formatType)
        {
            // string.Format asks for ICustomFormatter to find Format, so returning itself here is
            // what routes each argument through Format.
            if(formatType == typeof(ICustomFormatter))
            {
                return this;
            }

            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if(format == "js")
            {
                return arg.ToClientString();
            }

            if(arg != null)
            {
                return arg.ToString();
            }
            
            return string.Empty;
        }

        public static readonly JavaScriptFormatter Default = new JavaScriptFormatter();
    }
}
