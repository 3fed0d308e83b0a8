using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Velsavel
{
    /// <summary>
    /// Reads the resources embedded in the app's assemblies
    /// </summary>
    public static class ResourceLoader
    {
        public static bool CheckResourceExists(Assembly assembly, string resourceName)
        {
            return assembly.GetManifestResourceNames().Contains(resourceName);
        }

        public static Stream GetEmbeddedResourceStream(Assembly assembly, string resourceName)
        {
            return assembly.GetManifestResourceStream(resourceName);
        }

        /// <summary>
        /// The resource of that name in whichever loaded assembly holds it
        /// </summary>
        public static Stream GetEmbeddedResourceStream(string resourceName)
        {
            // Dynamic assemblies are skipped because GetManifestResourceNames is not supported on
            // them. When several assemblies embed the name, the first one found wins.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && CheckResourceExists(a, resourceName));
            // Returns null when no loaded assembly holds the resource.
            return assembly != null ? GetEmbeddedResourceStream(assembly, resourceName) : null;
        }
    }
}
