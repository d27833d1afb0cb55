/*
 * Final stage of the team migration chain, handing back its results.
 */
using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    interface ITeamMigrationComplete
    {
        IReadOnlyCollection<MigrationResult> FinalMigrationResults();
    }
}
