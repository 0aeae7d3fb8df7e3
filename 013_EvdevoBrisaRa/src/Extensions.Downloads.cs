using System;
using System.IO;
using System.Reflection;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Helpers of the client downloads: file names, streams, late-bound (automation) objects and
    /// the client installer package.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Each character a file name can't hold becomes '_'.
        /// </summary>
        public static string MakeValidFileName(this string fileName)
        {
            foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidFileNameChar, '_');

            return fileName;
        }

        /// <summary>
        /// All the stream's bytes, whatever its position.
        /// </summary>
        public static byte[] GetAllBytes(this MemoryStream stream)
        {
            return stream.ToArray();
        }

        /// <summary>
        /// The form Windows Installer writes GUIDs in: braces, upper case.
        /// </summary>
        public static string GetWindowsInstallerGuidString(this Guid guid)
        {
            return guid.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// A property that takes arguments (an automation object's indexed property).
        /// </summary>
        public static object GetPropertyValue(this object target, string propertyName, object[] index)
        {
            return target.AssertArgumentNonNull().GetType().InvokeMember(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public, null, target, index);
        }

        public static void SetPropertyValue(this object target, string propertyName, object value, object[] index)
        {
            var arguments = new object[index.Length + 1];
            index.CopyTo(arguments, 0);
            arguments[index.Length] = value;
            target.AssertArgumentNonNull().GetType().InvokeMember(propertyName, BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.Public, null, target, arguments);
        }

        /// <summary>
        /// Writes a copy of the client installer package set up for this server to the stream: its
        /// Property table gets the product name (the client title), the service's launch
        /// parameters (SERVICE_ARGUMENTS, which the package's custom actions complete) and the
        /// relay's public key (PUBLIC_KEY, base64). The package keeps rows it lacks unchanged.
        /// </summary>
        public static void ModifyWindowsInstallerUsingClientConfig(this string windowsInstallerPath, Stream stream, byte[] publicKey, ClientLaunchParameters clientLaunchParameters)
        {
            var temporaryPath = Path.GetTempFileName();
            try
            {
                File.Copy(windowsInstallerPath, temporaryPath, true);

                using (var transformer = new WindowsInstallerTransformer(temporaryPath))
                {
                    transformer.Transform(new InstallerTransformStatement("Property", "ProductName", "Value", ServerExtensions.GetApplicationTitleClient()));
                    transformer.Transform(new InstallerTransformStatement("Property", "SERVICE_ARGUMENTS", "Value", ClientLaunchParameters.ToQueryString(clientLaunchParameters)));
                    transformer.Transform(new InstallerTransformStatement("Property", "PUBLIC_KEY", "Value", Convert.ToBase64String(publicKey)));
                }

                using (var fileStream = File.OpenRead(temporaryPath))
                    fileStream.WriteTo(stream, 65536L);
            }
            finally
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
