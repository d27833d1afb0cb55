/*
 * Rebuilds a lifecycle's phase list from incoming phase resources and rejects input that breaks
 * the phase rules with a DomainException. UpdatePhasesOnModel first gathers every environment ID
 * named by any phase and looks them all up in one batched store call, so unknown IDs are known
 * before the per-phase loop starts. The loop then checks each phase in input order against sets
 * shared across iterations: IDs, names, environments, and a flag for the one phase allowed to have
 * no environments. It adds each built phase to the model, and finally requires at least one
 * non-optional phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Lifecycles.Mapping;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Links;

namespace Octopus.Core.Features.Lifecycles
{
    public class LegacyPhaseUpdater
    {
        private readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore;

        public LegacyPhaseUpdater(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore)
        {
            this.environmentDocumentStore = environmentDocumentStore;
        }

        /// <summary>
        /// The model's phases are cleared before any check runs, so a DomainException thrown
        /// partway leaves the model holding only the phases built before the failing one.
        /// ModifyLifecycleCommandHandler calls Update only after this method returns.
        /// </summary>
        public async Task UpdatePhasesOnModel(Lifecycle model, IList<PhaseResource> phaseResources, CancellationToken cancellationToken)
        {
            model.Phases.Clear();

            var seenBeforeIds = new ReferenceCollection();
            var seenBeforeNames = new ReferenceCollection();
            var seenBeforeEnvironments = new ReferenceCollection<DeploymentEnvironmentId>();
            // Set when a phase with no deployment targets is seen; a second such phase is
            // rejected.
            var alreadyHasAPhaseWithEmptyEnvironments = false;

            // Union drops a target listed as both automatic and optional within one phase, and
            // Distinct drops IDs repeated across phases, so each ID is looked up once. A null
            // target throws while ToList enumerates the sequence.
            var incomingEnvironmentIds = phaseResources.SelectMany(phase => phase.AutomaticDeploymentTargets.Union(phase.OptionalDeploymentTargets).Do(t =>
                {
                    if (t == null)
                        throw new DomainException("Phase Deployment Environments must not contain null");
                })
                .Select(t => t.Value)).Distinct().ToList();

            var environments = await environmentDocumentStore.TryGetManyAsync(incomingEnvironmentIds, cancellationToken);

            // IDs the store did not return are unknown; for example, incoming [A, B, C] with only
            // A and C found gives [B].
            string[] invalidEnvironmentIds = incomingEnvironmentIds.Except(environments.Select(e => e.Id)).ToArray();

            foreach (var phaseResource in phaseResources)
            {
                var id = phaseResource.Id;

                // Supplied IDs must be unique across the request; a phase without an ID gets a
                // fresh GUID and skips the duplicate check.
                if (id != null)
                {
                    if (seenBeforeIds.Contains(id))
                        throw new DomainException("The following phase ID has been used more than once: " + id);
                    seenBeforeIds.Add(id);
                }
                else
                {
                    id = Guid.NewGuid().ToString();
                }

                // Concat keeps duplicates, so an unknown ID listed as both automatic and optional
                // appears twice in the message.
                var invalidEnvironmentIdInPhase = phaseResource.AutomaticDeploymentTargets.Concat(phaseResource.OptionalDeploymentTargets).Where(envId => invalidEnvironmentIds.Contains(envId.Value)).ToArray();

                if (invalidEnvironmentIdInPhase.Any())
                {
                    // One invalid ID gives "has an invalid environment ID: X"; two give "has
                    // invalid environment IDs: X, Y".
                    var plural = invalidEnvironmentIdInPhase.Length > 1;
                    throw new DomainException($"The phase with ID {id} has {(plural ? "" : "an ")}invalid environment ID{(plural ? "s" : "")}: {string.Join(", ", invalidEnvironmentIdInPhase.Select(envId => envId.Value))}");
                }

                // Names are compared as sent, before the Trim that is applied when the phase is
                // built.
                if (seenBeforeNames.Contains(phaseResource.Name))
                    throw new DomainException("The following phase name has been used more than once: " + phaseResource.Name);

                seenBeforeNames.Add(phaseResource.Name);

                var phase = new Phase
                {
                    Id = id,
                    ReleaseRetentionPolicy = phaseResource.ReleaseRetentionPolicy?.ToReleaseRetentionPolicy(),
                    TentacleRetentionPolicy = phaseResource.TentacleRetentionPolicy?.ToTentacleRetentionPolicy(),
                    Name = phaseResource.Name.Trim()
                };

                phase.AutomaticDeploymentTargets.ReplaceAll(phaseResource.AutomaticDeploymentTargets);
                phase.OptionalDeploymentTargets.ReplaceAll(phaseResource.OptionalDeploymentTargets);
                phase.MinimumEnvironmentsBeforePromotion = phaseResource.MinimumEnvironmentsBeforePromotion;
                phase.IsOptionalPhase = phaseResource.IsOptionalPhase;
                phase.IsPriorityPhase = phaseResource.IsPriorityPhase;

                model.Phases.Add(phase);

                var allDefinedDeploymentTargets = phase.GetAllDefinedDeploymentTargets();

                // This runs before the empty-phase rule, so a phase with no targets and a minimum
                // of 1 or more fails here; for example, a minimum of 3 with 2 targets throws.
                if (allDefinedDeploymentTargets.Count < phase.MinimumEnvironmentsBeforePromotion)
                    throw new DomainException($"The phase \"{phase.Name}\" requires a minimum of {phase.MinimumEnvironmentsBeforePromotion} environments for promotion, but only {allDefinedDeploymentTargets.Count} environments have been added. Please add more environments or reduce the minimum required.");

                // A phase with no targets stands for all remaining environments. Only one is
                // allowed, and it skips the cross-phase environment check below.
                if (allDefinedDeploymentTargets.Count == 0)
                {
                    if (alreadyHasAPhaseWithEmptyEnvironments)
                        throw new DomainException("Only one phase in the deployment process can be configured to use all remaining environments. Please explicitly define the environments for the remaining phases.");
                    alreadyHasAPhaseWithEmptyEnvironments = true;

                    continue;
                }
                
                // Each environment may belong to only one phase; the set spans every phase
                // processed so far.
                foreach (var envId in allDefinedDeploymentTargets)
                {
                    if (seenBeforeEnvironments.Contains(envId))
                        throw new DomainException("One or more phases reference an environment that is already used by a different phase.");

                    seenBeforeEnvironments.Add(envId);
                }
            }

            ValidateNotAllPhasesAreOptional(model);
        }
        
        private void ValidateNotAllPhasesAreOptional(Lifecycle model)
        {
            // An empty phase list passes; only a non-empty list in which every phase is optional
            // is rejected.
            if (model.Phases.Any() && model.Phases.All(lp => lp.IsOptionalPhase))
                throw new DomainException($"Lifecycle '{model.Name}' must have at least one phase that is not optional. If you want to disable all progression rules then please follow these instructions: " +
                                          OctoLink.Create("LifecyclesNoProgression"));
        }
    }
}
