using System;
using System.Collections.Generic;
using System.Linq;

[assembly: Evdevo.BrisaRa.Plugin]

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Marks an assembly whose public classes are plug-ins: GetPluginTypes returns, from the loaded
    /// assemblies so marked, every concrete class that implements or derives from the given type, in
    /// the order the assemblies and their types are listed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginAttribute : Attribute
    {
        public static IEnumerable<Type> GetPluginTypes(Type interfaceOrBaseClass)
        {
            interfaceOrBaseClass.AssertArgumentNonNull();

            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.IsDefined(typeof(PluginAttribute), false))
                .SelectMany(a => a.GetExportedTypes())
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && interfaceOrBaseClass.IsAssignableFrom(t))
                .ToList();
        }
    }
}
