/*
 * Derives a migration step's version from the digits after a leading Migration in its runtime type
 * name, and caches the result per type.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Octopus.Core.Git.Schema.Steps;

namespace Octopus.Core.Git.Schema
{
    public static class MigrationStepExtensionMethods
    {
        private static readonly Regex NameRegex = new Regex("^Migration([0-9]+).*");
        private static ConcurrentDictionary<Type, int> Cache { get; } = new ConcurrentDictionary<Type, int>();

        public static int GetMigrationVersion(this Type stepType)
        {
            if (!Cache.TryGetValue(stepType, out var version))
            {
                // Concurrent callers may both compute the version; TryAdd keeps the first, and
                // both values are equal anyway.
                version = DetermineVersion(stepType);
                Cache.TryAdd(stepType, version);
            }

            return version;
        }

        public static int GetVersion(this IMigrationStep step)
        {
            return step.GetType().GetMigrationVersion();
        }

        private static int DetermineVersion(Type type)
        {
            var name = type.Name;
            if (!NameRegex.IsMatch(name))
                throw new Exception(
                    $"Could not determine version number for migration \"{name}\". Name does not match the expected regex: \"{NameRegex.ToString()}\"");
            // E.g. a type named Migration0042Foo yields the group "0042" and version 42; a digit
            // run too large for int throws OverflowException.
            return Convert.ToInt32(NameRegex.Match(name).Groups[1].Value);
        }
    }
}
