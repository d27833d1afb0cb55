using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Installation;
using Octopus.Core.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.DataMigrations;

public static class OrphanedTaskLogsAffectedVersionChecker
{
    /// <summary>
    /// Histories without a version are ignored, so an empty or all-null history list returns false
    /// and the caller skips the migration as never affected.
    /// </summary>
    public static bool HasCalvaDorBeenUpgradedToAnAffectedVersion(List<SemanticVersionRange> affectedVersionRanges, IReadOnlyList<CalvaDorInstallationHistory> installationHistories)
    {
        //This migration doesn't need to run on an instance where it was never upgraded to an affected version.
        return installationHistories.Where(h => h.Version != null).Any(history => affectedVersionRanges.Any(affectedVersionRange => affectedVersionRange.Satisfies(history.Version!, VersionComparison.VersionRelease)));
    }
}
