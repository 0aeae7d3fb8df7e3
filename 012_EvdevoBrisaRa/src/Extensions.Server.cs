using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Helpers of the server: services, configuration files, reflection on framework internals,
    /// embedded resources and XML.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// The service's name, with the instance in parentheses when there is one, so several
        /// instances can be installed side by side: "BrisaRa Relay (Second)".
        /// </summary>
        public static string GetFullyQualifiedServiceName(this string serviceName, object instance)
        {
            return instance == null ? serviceName : string.Format("{0} ({1})", serviceName, instance);
        }

        /// <summary>
        /// One appSettings value of a configuration file outside this domain's own.
        /// </summary>
        public static string GetAppSettingValue(this string configurationFilePath, string key)
        {
            return Singleton<ServerToolkit>.Instance.LoadConfigurationFileAppSettings(configurationFilePath)[key];
        }

        public static XPathNavigator LoadXPathNavigator(this string xmlFilePath)
        {
            return new XPathDocument(xmlFilePath).CreateNavigator();
        }

        /// <summary>
        /// A type stands for its static members, any other object for its instance members;
        /// non-public members are reached too.
        /// </summary>
        public static object GetPropertyValue(this object target, string propertyName)
        {
            return GetReflectedType(target).InvokeMember(propertyName, BindingFlags.GetProperty | ReflectedMembers(target), null, target is Type ? null : target, null);
        }

        public static void SetPropertyValue(this object target, string propertyName, object value)
        {
            GetReflectedType(target).InvokeMember(propertyName, BindingFlags.SetProperty | ReflectedMembers(target), null, target is Type ? null : target, new[] { value });
        }

        public static object InvokeMethod(this object target, string methodName, params object[] arguments)
        {
            return GetReflectedType(target).InvokeMember(methodName, BindingFlags.InvokeMethod | ReflectedMembers(target), null, target is Type ? null : target, arguments);
        }

        /// <summary>
        /// Calls the method when the type is there and has it; false when either is missing.
        /// </summary>
        public static bool TryInvokeMethod(this object target, string methodName, params object[] arguments)
        {
            if (target == null || GetReflectedType(target).GetMethod(methodName, ReflectedMembers(target)) == null)
                return false;

            target.InvokeMethod(methodName, arguments);
            return true;
        }

        static Type GetReflectedType(object target)
        {
            return target as Type ?? target.AssertArgumentNonNull().GetType();
        }

        static BindingFlags ReflectedMembers(object target)
        {
            return (target is Type ? BindingFlags.Static : BindingFlags.Instance) | BindingFlags.Public | BindingFlags.NonPublic;
        }

        /// <summary>
        /// Opens a resource embedded in the type's assembly, found by the end of its name, since
        /// the build puts the folder and namespace in front.
        /// </summary>
        public static Stream ExtractEmbeddedResourceToStream(this Type type, string resourceName)
        {
            var assembly = type.Assembly;

            foreach (var name in assembly.GetManifestResourceNames())
                if (name == resourceName || name.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase))
                    return assembly.GetManifestResourceStream(name);

            throw new FileNotFoundException("Embedded resource not found.", resourceName);
        }

        public static ArraySegment<byte> ExtractEmbeddedResourceToBytes(this Type type, string resourceName)
        {
            using (var stream = type.ExtractEmbeddedResourceToStream(resourceName))
            {
                var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                return new ArraySegment<byte>(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
            }
        }

        /// <summary>
        /// ASCII bytes of the text with a terminating zero, as native calls take names.
        /// </summary>
        public static byte[] GetNullTerminatedAcsiiText(this string text)
        {
            return Encoding.ASCII.GetBytes(text + '\0');
        }

        public static string ToStringNull(this object value)
        {
            return value == null ? null : value.ToString();
        }

        public static T DeserializeXml<T>(this Stream stream)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// Reads an address that may be a listen prefix, whose host can be a wildcard ("+" or
        /// "*") that Uri refuses: "http://+:8040/" gives host "+", port 8040, path "/".
        /// </summary>
        public static UriBuilder ParsePossibleUriPrefix(this string uriPrefix)
        {
            foreach (var wildcard in ServerConstants.ListenUriWildcards)
            {
                var marker = "://" + wildcard;

                if (uriPrefix.AssertArgumentNonNull().Contains(marker))
                    return new UriBuilder(uriPrefix.Replace(marker, "://wildcard")) { Host = wildcard };
            }

            return new UriBuilder(uriPrefix);
        }
    }
}
