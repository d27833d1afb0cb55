/*
 * One target row of a bulk deployment: an environment, an optional tenant, machine include and
 * exclude lists, optional deployment freeze overrides, and a flag set once the row's deployment is
 * created. The constructor checks the freeze ids and reason as a pair, and DeepClone rebuilds a
 * row through that constructor before copying the flag.
 */
using System;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects.BulkDeployment
{
    public class BulkRequestedDeployment : IDeepCloneable<BulkRequestedDeployment>
    {
        public BulkRequestedDeployment(
            DeploymentEnvironmentId environmentId,
            TenantId? tenantId,
            [JsonConverter(typeof(ReadOnlyArrayLegacyTypeValuesJsonConverter<String>))] ReadOnlyArray<string> specificMachineIds,
            [JsonConverter(typeof(ReadOnlyArrayLegacyTypeValuesJsonConverter<String>))] ReadOnlyArray<string> excludedMachineIds,
            ReadOnlyArray<DeploymentFreezeId>? overrideDeploymentFreezeIds,
            string? overrideReason)
        {
            EnvironmentId = environmentId;
            TenantId = tenantId;
            SpecificMachineIds = specificMachineIds;
            ExcludedMachineIds = excludedMachineIds;
            // Every row starts as not created. A deep clone copies this flag from the source row
            // after construction.
            HasCreationSucceeded = false;
            ChangeFreezeOverrides(overrideDeploymentFreezeIds, overrideReason);
        }

        /// <summary>
        /// The first test binds as ids == null || (ids empty &amp;&amp; reason empty). Outcomes:
        /// null ids return without storing anything, whatever the reason; empty ids with no reason
        /// also return; empty ids with a reason throw; ids with no reason throw; both present store
        /// a new array of the ids and the reason.
        /// </summary>
        void ChangeFreezeOverrides(ReadOnlyArray<DeploymentFreezeId>? overrideDeploymentFreezesIds, string? overrideReason)
        {
            if (overrideDeploymentFreezesIds == null || overrideDeploymentFreezesIds.IsEmpty && overrideReason.IsNullOrEmpty())
            {
                return;
            }

            if (overrideDeploymentFreezesIds == null || overrideDeploymentFreezesIds.IsEmpty)
            {
                throw new Exceptions.DomainException("A deployment freeze override reason is specified, but no deployment freezes to override are specified. Set the deployment freezes to override using OverrideDeploymentFreezeIds.");
            }

            if (overrideReason.IsNullOrEmpty())
            {
                throw new Exceptions.DomainException("Deployment freezes to override is specified, but no reason is specified. Set the override reason using OverrideReason.");
            }
            OverrideDeploymentFreezeIds = [.. overrideDeploymentFreezesIds];
            OverrideReason = overrideReason;
        }
        
        public DeploymentEnvironmentId EnvironmentId { get; private set; }
        public TenantId? TenantId { get; private set; }
        [JsonConverter(typeof(ReadOnlyArrayLegacyTypeValuesJsonConverter<String>))]
        public ReadOnlyArray<string> SpecificMachineIds { get; private set; }
        [JsonConverter(typeof(ReadOnlyArrayLegacyTypeValuesJsonConverter<String>))]
        public ReadOnlyArray<string> ExcludedMachineIds { get; private set; }
        public bool HasCreationSucceeded { get; private set; }
        [JsonConverter(typeof(ReadOnlyArrayLegacyTypeValuesJsonConverter<DeploymentFreezeId>))]
        public ReadOnlyArray<DeploymentFreezeId>? OverrideDeploymentFreezeIds { get; private set; }
        public string? OverrideReason { get; private set; }

        /// <summary>
        /// Setting this removes the row from the bulk deployment's remaining rows and from its
        /// retry count.
        /// </summary>
        public void CreationComplete()
        {
            HasCreationSucceeded = true;
        }
        
        public BulkRequestedDeployment DeepClone()
        {
            // Going through the constructor reruns the freeze override checks and builds new
            // arrays for the machine and freeze ids, so the clone shares none of them with this
            // row.
            var clone = new BulkRequestedDeployment(
                EnvironmentId,
                TenantId,
                [.. SpecificMachineIds],
                [.. ExcludedMachineIds],
                OverrideDeploymentFreezeIds != null ? [.. OverrideDeploymentFreezeIds] : null,
                OverrideReason
            );
            clone.HasCreationSucceeded = HasCreationSucceeded;
            return clone;
        }
    }
}
