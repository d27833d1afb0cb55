/*
 * Restricts each data migration state document type, whatever its DataMigrationState subtype, to
 * the system runner; one generic definition covers every subtype.
 */
using Octopus.Core.Model.DataMigrations;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DataMigrationStateDocumentRestrictionDefinition<TDataMigrationState> : SystemDocumentRestrictionDefinition<
    TDataMigrationState,
    string>
    where TDataMigrationState : DataMigrationState
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISystemRestrictionBuilder<TDataMigrationState, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemRunnerOnly();
    }
}
