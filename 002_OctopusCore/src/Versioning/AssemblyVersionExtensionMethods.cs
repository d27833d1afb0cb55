using System.Reflection;

namespace Octopus.Core.Versioning;

public static class AssemblyVersionExtensionMethods
{
    /// <summary>
    /// The assembly's informational version attribute, falling back to its file version and then its
    /// assembly version when the build did not write one.
    /// </summary>
    public static string GetInformationalVersion(this Assembly assembly)
    {
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
               ?? assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
               ?? assembly.GetName().Version?.ToString()
               ?? "0.0.0";
    }

    public static SemanticVersionInfo GetSemanticVersionInfo(this Assembly assembly) => new(assembly);
}
