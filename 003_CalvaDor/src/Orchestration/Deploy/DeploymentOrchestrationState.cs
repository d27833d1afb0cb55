/*
 * Persisted state of a deployment orchestration: planned steps, the steps currently running, the
 * failure flag and retention work. CurrentStep is kept for stored data and maps onto CurrentSteps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Deployment.Messages.TentaclePackageRetention;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentOrchestrationState
    {
        /// <summary>
        /// Only the two lists are created here; PlannedSteps stays null until it is assigned.
        /// </summary>
        public DeploymentOrchestrationState()
        {
            RetentionProcessing = new List<RequiredRetentionProcessing>();
            CurrentSteps = new List<PlannedStep>();
        }

        public string DeploymentId { get; set; }

        public IList<PlannedStep> PlannedSteps { get; set; }

        public bool FailureEncountered { get; set; }

        [Obsolete("No longer used, persistance only")]
        public PlannedStep CurrentStep
        {
            // Returns the first current step, or null when the list is empty.
            get { return CurrentSteps.FirstOrDefault(); }
            set
            {
                // Setting CurrentStep replaces the whole list with one entry, and a null value is
                // added as a null entry.
                CurrentSteps.Clear();
                CurrentSteps.Add(value);
            }
        }

        public IList<PlannedStep> CurrentSteps { get; set; }

        public List<RequiredRetentionProcessing> RetentionProcessing { get; set; }

        public bool IsRetentionStepPlanned { get; set; }
    }
}
