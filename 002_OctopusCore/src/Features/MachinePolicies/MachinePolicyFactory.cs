/*
 * Builds new machine policy models without saving them. CreateEmpty allocates a fresh id and
 * constructs a policy for the given space with the timeouts and limits it was given.
 * CreateDefaultForSpace starts from that empty policy and fills in name, description, default
 * flag, health check scripts, and connectivity, cleanup, update and package cache settings. The
 * bash script body is included only when the toggle is enabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies
{
    public class MachinePolicyFactory : IMachinePolicyFactory
    {
        private readonly HalibutTimeoutsAndLimits halibutRuntimeTimeoutsAndLimits;
        private readonly IIdAllocator idAllocator;
        private readonly MachinePolicyDefaultBashStorageCheckFeatureToggle defaultBashStorageCheckFeatureToggle;

        public MachinePolicyFactory(HalibutTimeoutsAndLimits halibutRuntimeTimeoutsAndLimits, IIdAllocator idAllocator, MachinePolicyDefaultBashStorageCheckFeatureToggle defaultBashStorageCheckFeatureToggle)
        {
            this.halibutRuntimeTimeoutsAndLimits = halibutRuntimeTimeoutsAndLimits;
            this.idAllocator = idAllocator;
            this.defaultBashStorageCheckFeatureToggle = defaultBashStorageCheckFeatureToggle;
        }

        public async Task<MachinePolicy> CreateEmpty(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Each call draws a new id from the allocator, including calls made only to produce a
            // template.
            var id = await idAllocator.AllocateIdAsync<MachinePolicy, string>(cancellationToken);

            return new MachinePolicy(id, spaceId, halibutRuntimeTimeoutsAndLimits);
        }

        public async Task<MachinePolicy> CreateDefaultForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var machinePolicy = await CreateEmpty(spaceId, cancellationToken);
            // The toggle is read once per default policy built. When it is off, the bash body is
            // an empty string, while the PowerShell body is always loaded.
            var bashStorageCheckEnabled = await defaultBashStorageCheckFeatureToggle.IsEnabled(cancellationToken);

            machinePolicy.Name = "Default Machine Policy";
            // IsDefault is set here without touching other policies, so demoting any existing
            // default is left to the caller.
            machinePolicy.IsDefault = true;
            machinePolicy.Description = "This policy is automatically applied to machines that are created when no policy is specified.  Any other machine policies will inherit this policy's custom health check scripts unless they specify their own.";
            // Both health check scripts run inline, with their bodies read through ResourceReader
            // by resource name.
            machinePolicy.MachineHealthCheckPolicy = new MachineHealthCheckPolicy
            {
                PowerShellHealthCheckPolicy = new MachineScriptPolicy
                {
                    RunType = MachineScriptPolicyRunType.Inline,
                    ScriptBody = ResourceReader.Read<Space>("Scripts.HealthCheckScript.ps1")
                },
                BashHealthCheckPolicy = new MachineScriptPolicy
                {
                    RunType = MachineScriptPolicyRunType.Inline,
                    ScriptBody = bashStorageCheckEnabled? ResourceReader.Read<Space>("Scripts.health-check-script.sh") : string.Empty
                }
            };
            machinePolicy.MachineConnectivityPolicy = new MachineConnectivityPolicy
            {
                MachineConnectivityBehavior = MachineConnectivityBehavior.ExpectedToBeOnline
            };
            // Cleanup is set to DoNotDelete, with the elapsed span left at zero.
            machinePolicy.MachineCleanupPolicy = new MachineCleanupPolicy
            {
                DeleteMachinesBehavior = DeleteMachinesBehavior.DoNotDelete,
                DeleteMachinesElapsedTimeSpan = TimeSpan.Zero,
            };
            // TentacleUpdateAccountId stays null alongside the NeverUpdate behavior, while
            // Calamari updates on deployment and the Kubernetes agent is set to Update.
            machinePolicy.MachineUpdatePolicy = new MachineUpdatePolicy
            {
                CalamariUpdateBehavior = CalamariUpdateBehavior.UpdateOnDeployment,
                TentacleUpdateBehavior = TentacleUpdateBehavior.NeverUpdate,
                KubernetesAgentUpdateBehavior = KubernetesAgentUpdateBehavior.Update,
                TentacleUpdateAccountId = null,
            };
            // Package cache retention uses the policy type's own default factory method rather
            // than values set here.
            machinePolicy.MachinePackageCacheRetentionPolicy = MachinePackageCacheRetentionPolicy.CreateDefaultPolicy();
            return machinePolicy;
        }
    }
}
