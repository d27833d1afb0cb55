/*
 * Holds the changing progress of a deployment plan: a queue of planned steps, the batch now
 * running, the acquired packages and git resources, and retention and offline-artifact
 * bookkeeping. MoveNext moves the queue into CurrentSteps one batch at a time, and Remove drops
 * abandoned steps from what is still queued. The attributes request the generated deep-clone and
 * equality members.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    [GenerateIDeepCloneable, GenerateIEquatable]
    public partial class DeploymentState
    {
        /// <summary>
        /// Every collection starts empty, so MoveNext and Remove can run on a new state without
        /// null checks.
        /// </summary>
        public DeploymentState()
        {
            RetentionProcessing = new();
            PlannedSteps = new();
            CurrentSteps = new();
            AcquiredPackages = new();
            AcquiredGitResources = new();
            OfflineArtifactTargetIds = new();
        }

        public bool IsInitialized { get; set; }

        public bool FailureEncountered { get; set; }

        [DeepCloner<QueueDeepCloner<PlannedStep>, Queue<PlannedStep>>]
        public Queue<PlannedStep> PlannedSteps { get; set; }

        public List<PlannedStep> CurrentSteps { get; internal set; }

        public AcquiredPackageMap AcquiredPackages { get; internal set; }

        public AcquiredGitResourceMap AcquiredGitResources { get; internal set; }

        public List<RequiredRetentionProcessing> RetentionProcessing { get; set; }

        public bool IsRetentionStepPlanned { get; set; }
        
        public List<string> OfflineArtifactTargetIds { get; protected set;  }
        
        public bool IsOfflineArtifactStepPlanned { get; set; }

        /// <summary>
        /// Clears the previous batch, then takes the head step whatever its trigger, plus each
        /// following step whose StartTrigger is WithPredecessor. For example, queue [A,
        /// B(WithPredecessor), C(other trigger), D] gives batch [A, B] and leaves [C, D]. Returns
        /// false, with CurrentSteps empty, once the queue is drained.
        /// </summary>
        public bool MoveNext()
        {
            CurrentSteps.Clear();

            if (PlannedSteps.Count == 0)
                return false;

            CurrentSteps.Add(PlannedSteps.Dequeue());

            while (PlannedSteps.Count > 0 && PlannedSteps.Peek().StartTrigger == ExecutionStepStartTrigger.WithPredecessor)
            {
                CurrentSteps.Add(PlannedSteps.Dequeue());
            }

            return true;
        }

        public void Remove(IEnumerable<PlannedStep> abandonedSteps)
        {
            // Rebuilds the queue in its existing order. Except uses the steps' default equality
            // and also drops duplicates among the steps that are kept.
            PlannedSteps = new Queue<PlannedStep>(PlannedSteps.Except(abandonedSteps));
        }
    }
}
