/*
 * Holds the mutable progress of one deployment: flags, a FIFO queue of planned steps, the steps
 * currently running, acquired package and git resource maps, and lists for retention processing
 * and offline artifact targets.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Projects
{
    public class DeploymentState
    {
        public DeploymentState()
        {
            // Every collection is created up front, so a new instance never exposes a null
            // collection.
            RetentionProcessing = new List<RequiredRetentionProcessing>();
            PlannedSteps = new Queue<PlannedStep>();
            CurrentSteps = new List<PlannedStep>();
            AcquiredPackages = new AcquiredPackageMap();
            AcquiredGitResources = new AcquiredGitResourceMap();
            OfflineArtifactTargetIds = new List<string>();
        }

        public bool IsInitialized { get; set; }
        public bool FailureEncountered { get; set; }
        public Queue<PlannedStep> PlannedSteps { get; set; }
        public IList<PlannedStep> CurrentSteps { get; set; }
        public AcquiredPackageMap AcquiredPackages { get; set; }
        public AcquiredGitResourceMap AcquiredGitResources { get; set; }
        public List<RequiredRetentionProcessing> RetentionProcessing { get; set; }
        public bool IsRetentionStepPlanned { get; set; }
        /// <summary>
        /// The private setter means callers can change this list's contents but cannot replace the
        /// list itself.
        /// </summary>
        public IList<string> OfflineArtifactTargetIds { get; private set; }
        public bool IsOfflineArtifactStepPlanned { get; set; }
    }
}
