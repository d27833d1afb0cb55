/*
 * Registers command-line options that set process-wide static flags to skip the database schema
 * upgrade check or the database compatibility check. The option value is ignored: passing the
 * option sets the flag to true, and nothing here resets it.
 */
using Autofac;
using Octopus.Shared.Internals.Options;

namespace Octopus.Core.Initialization
{
    public static class StandardInitializationOptionExtensionMethods
    {
        public static void AddSkipDatabaseSchemaUpgradeCheck(this OptionSet options)
        {
            options.Add("skipDatabaseSchemaUpgradeCheck", "Skips the database schema upgrade checks. Use with caution", e => DatabaseUpgradeCoordinator.SkipDatabaseSchemaUpgradeCheck = true);
        }

        public static void AddSkipDatabaseCompatabilityCheck(this OptionSet options)
        {
            options.Add("skipDatabaseCompatibilityCheck", "Skips the database compatibility check", e => BuiltIn.ThrowIfCalvaDorHasBeenDowngraded.SkipDatabaseCompatibilityCheck = true);
        }
    }
}
