/*
 * Lists migration steps in run order, each of which can be marked to be skipped with a reason.
 */
using Octopus.Core.Git.Schema.Steps;

namespace Octopus.Core.Git.Schema
{
    public class MigrationManifest : List<MigrationManifestEntry>
    {
        
    }

    public class MigrationManifestEntry
    {
        public MigrationManifestEntry(IMigrationStep step)
        {
            Step = step;
        }

        public MigrationManifestEntry(IMigrationStep step, string skipReason)
        {
            Step = step;
            SkipReason = skipReason;
        }

        public IMigrationStep Step { get; }
        public string SkipReason { get; private set; } = string.Empty;
        /// <summary>
        /// Any null or empty reason, including one passed to SetSkipReason, means the step runs.
        /// </summary>
        public bool Skip => !string.IsNullOrEmpty(SkipReason);
        public void SetSkipReason(string skipReason)
        {
            SkipReason = skipReason;
        }
    }
}
