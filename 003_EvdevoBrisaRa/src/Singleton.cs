using System;
using System.Linq;

namespace Evdevo.BrisaRa
{
    public enum Platform
    {
        Windows,
        Mono
    }

    /// <summary>
    /// Names, for one platform, the class that implements a singleton and the assembly it ships in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class SingletonTypeAttribute : Attribute
    {
        public SingletonTypeAttribute(Platform platform, string typeName, string assemblyName)
        {
            this.Platform = platform;
            this.TypeName = typeName;
            this.AssemblyName = assemblyName;
        }

        public Platform Platform { get; private set; }
        public string TypeName { get; private set; }
        public string AssemblyName { get; private set; }
    }

    /// <summary>
    /// One instance per application domain, made on first use: the class itself when it can be
    /// made, else the class that its SingletonType attribute names for the running platform, taken
    /// from the named assembly or, when that isn't there, from the plug-in types of the assemblies
    /// already loaded (PluginAttribute.GetPluginTypes, the toolkit's plug-in lookup).
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        static readonly Lazy<T> instance = new Lazy<T>(CreateInstance);

        public static T Instance
        {
            get { return instance.Value; }
        }

        public static Platform CurrentPlatform
        {
            get { return Type.GetType("Mono.Runtime") != null ? Platform.Mono : Platform.Windows; }
        }

        static T CreateInstance()
        {
            if (!typeof(T).IsAbstract)
                return (T)Activator.CreateInstance(typeof(T), true);

            var attribute = typeof(T).GetCustomAttributes(typeof(SingletonTypeAttribute), false)
                .Cast<SingletonTypeAttribute>()
                .FirstOrDefault(a => a.Platform == CurrentPlatform);

            if (attribute == null)
                throw new NotSupportedException("No " + typeof(T).Name + " for platform " + CurrentPlatform);

            var type = Type.GetType(attribute.TypeName + ", " + attribute.AssemblyName, false)
                ?? PluginAttribute.GetPluginTypes(typeof(T)).FirstOrDefault(t => t.FullName == attribute.TypeName);

            if (type == null)
                throw new TypeLoadException("Unable to find " + attribute.TypeName + " in " + attribute.AssemblyName);

            return (T)Activator.CreateInstance(type, true);
        }
    }
}
