/*
 * After a lifecycle resource is mapped but before it is stored, rebuilds the model's phase list
 * from the resource's phases and validates it along the way. Phases are checked in order for
 * duplicate ids, null or unknown environment ids, blank or duplicate names, a second phase with no
 * environments, and environments already claimed by an earlier phase. The first failure sets a
 * bad-request veto and returns at once. Phases accepted before that failure stay in model.Phases.
 * Known environment ids are read once per call through the injected Transaction.
 */
using System;
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class LifecyclePhasesWillBeCopiedRule : PersistenceRule<Lifecycle, LifecycleResource>
    {
        public override string Description => "";
        /// <summary>
        /// Must be assigned before AfterMapBeforeStore runs, because GetAllEnvironmentIds queries
        /// through it.
        /// </summary>
        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(Lifecycle model, LifecycleResource resource, ISpecialRuleContext context)
        {
            base.AfterMapBeforeStore(model, resource, context);
            // Clearing first means the stored phases come only from what this loop builds,
            // replacing whatever the mapping step placed there.
            model.Phases.Clear();

            // These collections hold values seen in earlier phases of this same request and back
            // the duplicate checks below.
            var addedExpectedPhaseIds = new ReferenceCollection();
            var addedExpectedPhaseNames = new ReferenceCollection();
            var deploymentTargetsAlreadyUsedByOtherPhases = new ReferenceCollection();
            // Becomes true at the first phase that lists no environments. A second such phase is
            // rejected.
            var hasExpectedPhaseThatAllowsRemainingEnvironments = false;

            // Loaded before the loop and reused for every phase, so there is one query per call.
            var allEnvironmentIds = GetAllEnvironmentIds();

            foreach (var phaseResource in resource.Phases)
            {
                //Phase Id Validation
                var phaseResourceId = phaseResource.Id;
                // Only ids supplied by the caller are checked for duplicates. Generated GUIDs are
                // never added to addedExpectedPhaseIds.
                if (phaseResourceId != null)
                {
                    if (addedExpectedPhaseIds.Contains(phaseResourceId))
                    {
                        context.VetoResponse = ErrorResponse.BadRequest("The following phase ID has been used more than once: " + phaseResourceId);
                        return;
                    }
                    addedExpectedPhaseIds.Add(phaseResourceId);
                }
                else
                {
                    //cover the case that Id is not specified when creating a lifecycle
                    phaseResourceId = Guid.NewGuid().ToString();
                }

                //Phase Target Validation
                if(phaseResource.AutomaticDeploymentTargets.Any(e => e == null) || phaseResource.OptionalDeploymentTargets.Any(e => e == null))
                {
                    // For a phase that arrived without an id, the id in this message is the GUID
                    // just generated.
                    context.VetoResponse = ErrorResponse.BadRequest("The following phase ID has a null environment ID: " + phaseResourceId);
                    return;
                }
                // Contains on the array is a linear scan per target id.
                var invalidAutomaticEnvironmentIds = phaseResource.AutomaticDeploymentTargets.Where(e => !allEnvironmentIds.Contains(e)).ToArray();
                var invalidOptionalEnvironmentIds = phaseResource.OptionalDeploymentTargets.Where(e => !allEnvironmentIds.Contains(e)).ToArray();
                if (invalidAutomaticEnvironmentIds.Any() || invalidOptionalEnvironmentIds.Any())
                {
                    // Picks singular or plural wording. One bad id X gives "has an invalid
                    // environment ID: X", while X and Y give "has invalid environment IDs: X,Y".
                    // Automatic targets are listed before optional ones.
                    var hasMutlipleInvalidEnvironments = invalidAutomaticEnvironmentIds.Length + invalidOptionalEnvironmentIds.Length > 1;
                    context.VetoResponse = ErrorResponse.BadRequest("The phase with ID " +
                                                                    phaseResourceId + " has " +
                                                                    (hasMutlipleInvalidEnvironments ? "" : "an ") +
                                                                    "invalid environment ID" +
                                                                    (hasMutlipleInvalidEnvironments ? "s" : "") +
                                                                    ": " +
                                                                    string.Join(",",
                                                                        invalidAutomaticEnvironmentIds.Concat(invalidOptionalEnvironmentIds)));
                    return;
                }

                //Phase Name Validation
                var phaseResourceName = phaseResource.Name ?? string.Empty;
                // A null name becomes empty, so null and whitespace names both fail this check.
                if (string.IsNullOrWhiteSpace(phaseResourceName))
                {
                    context.VetoResponse = ErrorResponse.BadRequest("One or more phases have a blank name");
                    return;
                }
                if (addedExpectedPhaseNames.Contains(phaseResourceName))
                {
                    context.VetoResponse = ErrorResponse.BadRequest("The following phase name has been used more than once: " + phaseResourceName);
                    return;
                }
                // Names are recorded only after they pass, so the first use of a name wins and a
                // later repeat is reported.
                addedExpectedPhaseNames.Add(phaseResourceName);

                // Only these listed fields are copied from the resource into the new model phase.
                var phase = new Phase();
                    phase.Id = phaseResourceId;
                    phase.ReleaseRetentionPolicy = phaseResource.ReleaseRetentionPolicy;
                    phase.TentacleRetentionPolicy = phaseResource.TentacleRetentionPolicy;
                    phase.Name = phaseResourceName;
                    // The target lists are copied through ReplaceAll into the phase's own
                    // collections.
                    phase.AutomaticDeploymentTargets.ReplaceAll(phaseResource.AutomaticDeploymentTargets);
                    phase.OptionalDeploymentTargets.ReplaceAll(phaseResource.OptionalDeploymentTargets);
                    phase.MinimumEnvironmentsBeforePromotion = phaseResource.MinimumEnvironmentsBeforePromotion;
                    phase.IsOptionalPhase = phaseResource.IsOptionalPhase;
                model.Phases.Add(phase);

                // Combines the phase's automatic and optional targets. An empty result marks the
                // phase that takes all remaining environments.
                var targetsForPhase = phase.GetAllDefinedDeploymentTargets();
                if (targetsForPhase.Count == 0)
                {
                    //phase with no specified environments, this is the remaining phase
                    if (hasExpectedPhaseThatAllowsRemainingEnvironments)
                    {
                        context.VetoResponse = ErrorResponse.BadRequest("Only one phase in the deployment process can be configured to use all remaining environments. Please expliclty define the environments for the remaining phases.");
                        return;
                    }

                    hasExpectedPhaseThatAllowsRemainingEnvironments = true;
                }
                else
                {
                    foreach (var environment in targetsForPhase)
                    {
                        // An environment may belong to only one phase across the lifecycle. The
                        // check compares against every earlier phase.
                        if (deploymentTargetsAlreadyUsedByOtherPhases.Contains(environment))
                        {
                            context.VetoResponse = ErrorResponse.BadRequest("One or more phases reference an environment that is already used by a different phase.");
                            return;
                        }

                        deploymentTargetsAlreadyUsedByOtherPhases.Add(environment);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Id of each stored DeploymentEnvironment, with duplicates removed by the hash
        /// set before it becomes an array.
        /// </summary>
        private string[] GetAllEnvironmentIds()
        {
            return
                Transaction.TableQuery<Core.Model.Environments.DeploymentEnvironment>()
                    .Stream()
                    .Select(a => a.Id)
                    .ToHashSet()
                    .ToArray();
        }
    }
}
