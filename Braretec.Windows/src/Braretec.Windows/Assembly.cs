/*
 * Reads an assembly's version as a string, returning null when the assembly, its name or its
 * version is missing.
 */
using System.Reflection;

namespace Braretec.Windows
{
    public static class Assembly
    {
        public static string GetVersion()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            return assembly == null ? default : assembly.Version();
        }

        public static string Version(this System.Reflection.Assembly assembly)
        {
            return assembly == null ? default : assembly.GetName()?.Version?.ToString();
        }
    }
}
