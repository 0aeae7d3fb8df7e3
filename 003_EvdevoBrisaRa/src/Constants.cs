using System;
using System.Reflection;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Values fixed for the running build and process: the product version is the version of this
    /// assembly, and a pre-release build is one whose informational version carries a "-" suffix,
    /// as in "1.0.0-beta".
    /// </summary>
    public static class Constants
    {
        static readonly Assembly assembly = typeof(Constants).Assembly;

        public static Version ProductVersion
        {
            get { return assembly.GetName().Version; }
        }

        public static bool IsPreRelease
        {
            get
            {
                var attribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));

                return attribute != null && attribute.InformationalVersion.Split('+')[0].Contains("-");
            }
        }

        public static int WordSizeBytes
        {
            get { return IntPtr.Size; }
        }

        public static int WordSizeBits
        {
            get { return IntPtr.Size * 8; }
        }
    }
}
