/*
 * Wraps each phase of a lifecycle phase view with deployment progress taken from a map of
 * environment to deployment summary. GenerateExtendedPhases walks the view in order and links each
 * new phase to the one before it, so PreviousPhaseCompleted can read the prior progression. The
 * constructor stores the blocking flags, then calls EvaluateProgress to fill PhaseProgression,
 * which the derived properties read.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Communications.Lifecycles
{
    class ExtendedPhase : PhaseViewPhase
    {
        public ExtendedPhase(PhaseViewPhase phase, bool isFirstNonOptionalPhase, ExtendedPhase previousPhase, bool isDeploymentBlocked, IDictionary<DeploymentEnvironmentId, DeploymentSummary> deploymentsByEnvironment) : base(phase)
        {
            IsFirstNonOptionalPhase = isFirstNonOptionalPhase;
            IsDeploymentBlocked = isDeploymentBlocked;
            PreviousPhase = previousPhase;
            // True when at least one of this phase's deployment targets is a key in the map,
            // whatever deployment that key holds.
            EnvironmentsHaveBeenDeployedTo = GetAllDeploymentTargets().Any(deploymentsByEnvironment.ContainsKey);
            // Must run after the two flags above are set, because the Blocked value it computes
            // reads them.
            EvaluateProgress(deploymentsByEnvironment);
        }

        public PhaseProgression PhaseProgression { get; set; }

        public bool IsFirstNonOptionalPhase { get; set; }
        public bool IsDeploymentBlocked { get; set; }
        public ExtendedPhase PreviousPhase { get; set; }

        /// <summary>
        /// False for the first phase, which has no previous phase.
        /// </summary>
        public bool PreviousPhaseCompleted => PreviousPhase?.PhaseProgression.Complete ?? false;
        public bool EnvironmentsHaveBeenDeployedTo { get; private set; }
        public bool HasHadAnyDeployments => (PreviousPhaseCompleted || EnvironmentsHaveBeenDeployedTo) && !PhaseProgression.Blocked;

        public bool StartOfIneligiblePhases => IsDeploymentBlocked 
                                                && !IsFirstNonOptionalPhase
                                                && !PhaseProgression.HasStarted 
                                                && !IsOptionalPhase;

        void EvaluateProgress(IDictionary<DeploymentEnvironmentId, DeploymentSummary> deploymentsByEnvironment)
        {
            var allEnvironments = GetAllDeploymentTargets();
            var deploymentEnvironments = new ReferenceCollection<DeploymentEnvironmentId>();
            foreach (var environment in allEnvironments)
            {
                if (deploymentsByEnvironment.ContainsKey(environment))
                {
                    deploymentEnvironments.Add(environment);
                }
            }

            // A minimum of zero or less means every environment in the phase must be deployed to:
            // three targets with minimum 0 require 3, while minimum 2 requires only 2. With no
            // targets and no minimum the requirement is 0, so the phase counts as complete.
            var minimumEnvironmentsBeforePromotion = MinimumEnvironmentsBeforePromotion <= 0
                ? allEnvironments.Count
                : MinimumEnvironmentsBeforePromotion;

            var complete = deploymentEnvironments.Count >= minimumEnvironmentsBeforePromotion;
            // Example: a requirement of 3 with one environment deployed leaves 2 still required;
            // once complete this is 0.
            var nextDeploymentsMinimumRequired = complete ? 0 : minimumEnvironmentsBeforePromotion - deploymentEnvironments.Count;
            var nextDeployments = new ReferenceCollection<DeploymentEnvironmentId>(allEnvironments.Except(deploymentEnvironments).ToList());

            // Blocked only when deployments are blocked, this is not the first required phase, and
            // the phase is neither complete nor started.
            PhaseProgression = new PhaseProgression
            {
                Complete = complete,
                Name = Name,
                NextDeploymentsMinimumRequired = nextDeploymentsMinimumRequired,
                NextDeployments = nextDeployments,
                HasStarted = deploymentEnvironments.Any(),
                Blocked = IsDeploymentBlocked && !IsFirstNonOptionalPhase && !complete && !deploymentEnvironments.Any(),
                IsOptional = IsOptionalPhase
            };
        }

        public static IReadOnlyList<ExtendedPhase> GenerateExtendedPhases(PhaseView phaseView, bool deploymentBlocked, IDictionary<DeploymentEnvironmentId, DeploymentSummary> deploymentsByEnvironment)
        {
            var extendedPhases = new List<ExtendedPhase>();
            ExtendedPhase previousPhase = null;
            var alreadySawNonOptionalPhase = false;
            for (var i = 0; i < phaseView.Count; i++)
            {
                var phase = phaseView[i];
                // Only the first non-optional phase gets true: for optional, required, required
                // the flags are false, true, false.
                var newExtendedPhase = new ExtendedPhase(phase, !alreadySawNonOptionalPhase && !phase.IsOptionalPhase, previousPhase, deploymentBlocked, deploymentsByEnvironment);
                previousPhase = newExtendedPhase;
                alreadySawNonOptionalPhase = alreadySawNonOptionalPhase || !phase.IsOptionalPhase;
                extendedPhases.Add(newExtendedPhase);
            }

            return extendedPhases;
        }
    }
}
