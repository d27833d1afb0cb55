/*
 * Returns the required migrations as a sequence the caller enumerates.
 */
using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public interface IDetermineMigration
    {
        IEnumerable<RequiredMigration> DetermineMigrations();
    }
}
