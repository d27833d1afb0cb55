/*
 * Caches this assembly's version details in static fields, which initialize in declaration order.
 * The order matters: Version is built from SemanticVersionInfo's NuGet version and would find it
 * null if declared above it.
 */
using System.Reflection;
using Octopus.Core.Resources.Versioning;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;

namespace Octopus.Migrator.Properties
{
    public static class OctopusMigrator
    {
        public static readonly Assembly Assembly = typeof(OctopusMigrator).Assembly;
        public static readonly string InformationalVersion = Assembly.GetInformationalVersion();
        public static readonly SemanticVersionInfo SemanticVersionInfo = new SemanticVersionInfo(Assembly);
        public static readonly SemanticVersion Version = new SemanticVersion(SemanticVersionInfo.NuGetVersion);
        public static readonly string[] EnvironmentInformation = EnvironmentHelper.SafelyGetEnvironmentInformation();
    }
}
