/*
 * Applies a modification command to a stored deployment target and publishes domain events that
 * describe what changed. The handler loads the target and refuses to re-enable a disabled one when
 * the license checker reports no room. It then snapshots the target with the tracker before the
 * command is mapped onto that same loaded object. After validation and saving, the snapshot is
 * compared with the changed target to decide which extra events to raise, and the saved target is
 * turned into the response resource.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    /// <summary>
    /// Holds only a bool and an int, which are value copies, so the snapshot stays fixed while the
    /// target it came from is changed in place afterwards.
    /// </summary>
    public class DeploymentTargetModificationTracker
    {
        private readonly bool wasDisabled;
        private readonly int preUpdateHash;

        public DeploymentTargetModificationTracker(bool wasDisabled, int preUpdateHash)
        {
            this.wasDisabled = wasDisabled;
            this.preUpdateHash = preUpdateHash;
        }

        static public DeploymentTargetModificationTracker Create(DeploymentTarget model)
        {
            return new(model.IsDisabled, CalculateHash(model));
        }

        /// <summary>
        /// Only Roles, EnvironmentIds, TenantIds and TenantTags feed the hash, so a change to the
        /// name or to other fields does not count as a modification here. The four ToString results
        /// are joined with commas and hashed, and string hashes can differ between processes, so a
        /// stored hash only compares with one computed in the same run.
        /// </summary>
        static int CalculateHash(DeploymentTarget model)
        {
            var string_concat_operands = new[] {model.Roles.ToString(), model.EnvironmentIds.ToString(), model.TenantIds.ToString(), model.TenantTags.ToString()};

            return string.Join(",", string_concat_operands).GetHashCode();
        }

        /// <summary>
        /// True when the current hash of the four collections differs from the one captured by
        /// Create.
        /// </summary>
        public bool IsDeploymentTargetModified(DeploymentTarget model)
        {
            return CalculateHash(model) != preUpdateHash;
        }

        public bool IsDisabledStateChanged(DeploymentTarget model)
        {
            return model.IsDisabled != wasDisabled;
        }
    }

    class ModifyDeploymentTargetCommandHandler : IHandleCommand<ModifyDeploymentTargetCommand, ModifyDeploymentTargetResponse>
    {
        readonly ILogger logger;
        readonly ICreateMachineResourceFromDeploymentTarget machineResourceCreator;
        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly DeploymentTargetValidator deploymentTargetValidator;
        readonly IDomainEventBroker domainEventBroker;
        readonly MapFromModifyDeploymentTargetFromCommandToDeploymentTarget mapFromModifyDeploymentTargetFromCommandToDeploymentTarget;
        readonly ILicenseChecker licenseChecker;

        public ModifyDeploymentTargetCommandHandler(
            ILogger logger,
            ICreateMachineResourceFromDeploymentTarget machineResourceCreator,
            IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            DeploymentTargetValidator deploymentTargetValidator,
            IDomainEventBroker domainEventBroker,
            MapFromModifyDeploymentTargetFromCommandToDeploymentTarget mapFromModifyDeploymentTargetFromCommandToDeploymentTarget,
            ILicenseChecker licenseChecker)
        {
            this.logger = logger;
            this.machineResourceCreator = machineResourceCreator;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.deploymentTargetValidator = deploymentTargetValidator;
            this.domainEventBroker = domainEventBroker;
            this.mapFromModifyDeploymentTargetFromCommandToDeploymentTarget = mapFromModifyDeploymentTargetFromCommandToDeploymentTarget;
            this.licenseChecker = licenseChecker;
        }

        public async Task<ModifyDeploymentTargetResponse> Handle(ModifyDeploymentTargetCommand command, CancellationToken cancellationToken)
        {
            var deploymentTarget = await deploymentTargetDocumentStore.GetAsync(command.MachineId.Value, cancellationToken);

            // The license check runs only when the command turns a currently disabled target on.
            // Disabling a target, or editing one that is already enabled, skips it.
            if (deploymentTarget.IsDisabled && !command.IsDisabled && !licenseChecker.CanSafelyEnableTarget())
            {
                // The message uses the word subscription for cloud-hosted licenses and license
                // otherwise, and puts that word in both sentences.
                var licenseStringKey = licenseChecker.CheckCurrentLicense().EffectiveLicenseKey.Hosting == LicenseKey.HostEnvironment.OctopusCloud ? "subscription" : "license";
                throw new DomainException($"You cannot enable this target. This would exceed the limits of your current {licenseStringKey}. " +
                    $"Please contact sales@vendor.example to upgrade your {licenseStringKey}.");
            }

            // The snapshot must be taken before MapFromCommand, which receives the same loaded
            // object. Taken afterwards, both comparisons in RaiseEvents would see no change.
            var preMapModelState = DeploymentTargetModificationTracker.Create(deploymentTarget);

            await mapFromModifyDeploymentTargetFromCommandToDeploymentTarget.MapFromCommand(command, deploymentTarget, cancellationToken);
            // Validation runs before Update so that an invalid target is not saved, and events are
            // raised only once the save has completed.
            await deploymentTargetValidator.Validate(deploymentTarget, cancellationToken);
            await deploymentTargetDocumentStore.Update(deploymentTarget, cancellationToken);

            await RaiseEvents(preMapModelState, deploymentTarget, cancellationToken);

            return new ModifyDeploymentTargetResponse(await machineResourceCreator.Create(deploymentTarget, cancellationToken));
        }

        /// <summary>
        /// Publishes up to three events in order: MachineModifiedDomainEvent every time, then one
        /// if the tracked collections changed, then one for enabling or disabling. A command that
        /// changes roles and also disables the target publishes all three.
        /// </summary>
        async Task RaiseEvents(DeploymentTargetModificationTracker modificationTracker, DeploymentTarget deploymentTarget, CancellationToken cancellationToken)
        {
            await domainEventBroker.Publish(new MachineModifiedDomainEvent(deploymentTarget), cancellationToken);

            if (modificationTracker.IsDeploymentTargetModified(deploymentTarget))
            {
                var eventType = MachineEventType.MachineDeploymentRelatedPropertyWasUpdated;
                logger.Information("DeploymentTarget was modified, publishing SomethingHappenedToAMachineDomainEvent of type {EventType}", eventType);
                await domainEventBroker.Publish(new SomethingHappenedToAMachineDomainEvent(deploymentTarget, eventType), cancellationToken);
            }

            if (modificationTracker.IsDisabledStateChanged(deploymentTarget))
            {
                var eventType = deploymentTarget.IsDisabled ? MachineEventType.MachineDisabled : MachineEventType.MachineEnabled;
                logger.Information("DeploymentTarget disabled state changed, publishing SomethingHappenedToAMachineDomainEvent of type {EventType}", eventType);
                await domainEventBroker.Publish(new SomethingHappenedToAMachineDomainEvent(deploymentTarget, eventType), cancellationToken);
            }
        }
    }
}
