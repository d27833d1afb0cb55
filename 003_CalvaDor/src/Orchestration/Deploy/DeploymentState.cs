/*
 * Holds the changing progress of a deployment run: a queue of planned steps, the batch of steps
 * now running, retention work per machine and the map of acquired packages. MoveNext takes the
 * queue one batch at a time, and Remove prunes abandoned steps from whatever is left.
 * PlannedAction and PlannedStep describe the queued work that these batches carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Client.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.Deploy.Acquire;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentState
    {
        public DeploymentState()
        {
            RetentionProcessing = new List<RequiredRetentionProcessing>();
            PlannedSteps = new Queue<PlannedStep>();
            CurrentSteps = new List<PlannedStep>();
            AcquiredPackages = new AcquiredPackageMap();
        }

        public bool FailureEncountered { get; set; }
        public Queue<PlannedStep> PlannedSteps { get; set; }
        public IList<PlannedStep> CurrentSteps { get; set; }
        public List<RequiredRetentionProcessing> RetentionProcessing { get; set; }
        public Acquire.AcquiredPackageMap AcquiredPackages { get; set; }
        public bool IsRetentionStepPlanned { get; set; }
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Clears the previous batch, then takes the next step plus every directly following step
        /// whose trigger is StartWithPrevious. With queue A, B (start with previous), C, the first
        /// call yields [A, B], the second yields [C], and the third returns false with an empty
        /// batch.
        /// </summary>
        public bool MoveNext()
        {
            CurrentSteps.Clear();
            if (PlannedSteps.Count == 0)
            {
                return false;
            }
            CurrentSteps.Add(PlannedSteps.Dequeue());
            // The Count check comes first because Peek throws on an empty queue.
            while (PlannedSteps.Count > 0 && PlannedSteps.Peek().StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
            {
                CurrentSteps.Add(PlannedSteps.Dequeue());
            }
            return true;
        }

        public void Remove(List<PlannedStep> abandonedSteps)
        {
            // Except keeps the order of the remaining steps but also drops duplicates. Matching
            // uses PlannedStep equality, which is reference equality because the class defines
            // none.
            this.PlannedSteps = new Queue<PlannedStep>(this.PlannedSteps.Except(abandonedSteps));
        }
    }

    public class PlannedAction
    {
        public PlannedAction()
        {
            // Context keys are matched without regard to case.
            Context = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string ActionId { get; set; }
        public string Name { get; set; }
        public string ActionType { get; set; }
        /// <summary>
        /// Reuse makes Json.NET fill the dictionary made in the constructor, so it keeps its
        /// case-insensitive comparer.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, string> Context { get; private set; }
        public bool IsPackageStep { get; set; }
    }

    public class PlannedStep
    {
        public string StepId { get; set; }
        public string Name { get; set; }
        public bool UseGuidance { get; set; }
        public DeploymentStepCondition Condition { get; set; }
        public DeploymentStepStartTrigger StartTrigger { get; set; }
        public MachineSelection Selection { get; set; }
        public List<PlannedAction> Actions { get; set; }
        public bool Failed { get; set; }
        public Exception Error { get; set; }
        public LogContext LogContext { get; set; }
    }

    public class RequiredRetentionProcessing
    {
        public RequiredRetentionProcessing(string machineId, List<string> retentionTokens)
        {
            MachineId = machineId;
            RetentionTokens = retentionTokens;
        }

        public string MachineId { get; private set; }
        public List<string> RetentionTokens { get; private set; }
    }
}
