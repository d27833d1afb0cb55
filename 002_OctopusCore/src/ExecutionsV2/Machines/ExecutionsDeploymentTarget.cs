/*
 * Models a deployment target as a machine plus the scoping data that deployments match against:
 * roles, environments, tenant tags, target tags, tenant ids and a tenanted mode. The matching
 * helpers test role overlap, tenant applicability and whether a connectivity policy lets the
 * target be skipped. The copy constructor feeds DeepClone and chains to the base copy, which
 * clones the shared machine state. Equality layers these fields over the base's case-insensitive
 * Id check. The hash mixes in order-free collection hashes so that set-equal targets hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Tenants;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using Octopus.Versioning.Semver;

namespace Octopus.Core.ExecutionsV2.Machines
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsDeploymentTarget : ExecutionsMachine, IEquatable<ExecutionsDeploymentTarget>, IDeepCloneable<ExecutionsDeploymentTarget>
    {
        /// <summary>
        /// Starts as a freshly generated sequential-GUID id. Neither public constructor overwrites
        /// it; only the copy constructor replaces it, with the source's id.
        /// </summary>
        public ExecutionDeploymentTargetId ExecutionDeploymentTargetId { get; private set; } = new();

        private ExecutionsDeploymentTarget()
        {
        }

        /// <summary>
        /// Forwards the machine-level values to the base and stores the scoping collections as
        /// given, without copying them. DataVersion stays null.
        /// </summary>
        public ExecutionsDeploymentTarget(
            string id,
            string name,
            ExecutionsEndpoint endpoint,
            bool isInProcess,
            bool isDisabled,
            SemanticVersion version,
            ExecutionsMachineStatus? healthStatus,
            DateTimeOffset? healthLastChecked,
            ReferenceCollection roles,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds,
            ReferenceCollection tenantTags,
            ReferenceCollection<DeploymentTargetTagId> targetTagIds,
            ReferenceCollection<TenantId> tenantIds,
            ExecutionsTenantedDeploymentMode tenantedDeploymentMode,
            ExecutionsMachinePolicyId machinePolicyId,
            string? slug,
            bool? isRunningInContainer,
            string? operatingSystem,
            string? architecture,
            MachinePrecheck? precheck
        ) : base(
            id,
            name,
            endpoint,
            isInProcess,
            isDisabled,
            version,
            healthStatus,
            healthLastChecked,
            machinePolicyId,
            slug,
            isRunningInContainer,
            operatingSystem,
            architecture,
            precheck
        )
        {
            Roles = roles;
            EnvironmentIds = environmentIds;
            TenantTags = tenantTags;
            TagIds = targetTagIds;
            TenantIds = tenantIds;
            TenantedDeploymentMode = tenantedDeploymentMode;
        }

        /// <summary>
        /// Compared and hashed byte by byte in order, and copied into a new array when cloned.
        /// </summary>
        public byte[]? DataVersion { get; private set; }
        public ReferenceCollection? Roles { get; private set; }
        public ReferenceCollection<DeploymentEnvironmentId>? EnvironmentIds { get; private set; }

        public ReferenceCollection? TenantTags { get; private set; }

        public ReferenceCollection<DeploymentTargetTagId>? TagIds { get; private set; }

        public ReferenceCollection<TenantId>? TenantIds { get; private set; }

        public ExecutionsTenantedDeploymentMode TenantedDeploymentMode { get; private set; }

        /// <summary>
        /// Non-null only when the endpoint is an offline drop endpoint. It is excluded from JSON,
        /// so the password is not serialized with the target.
        /// </summary>
        [JsonIgnore]
        public SensitiveString? EncryptionKey => (Endpoint as ExecutionsOfflineDropEndpoint)?.SensitiveVariablesEncryptionPassword;

        /// <summary>
        /// Expects Roles to be set. Returns true when at least one role is shared with the given
        /// collection.
        /// </summary>
        public bool AppliesToRoles(ReferenceCollection roles) => Roles!.Overlaps(roles);

        public bool AppliesToTenants(TenantTags[]? tenants, BaseTagTesterFactory tagTesterFactory)
        {
            // Maps the executions-side mode to the general tenanted deployment mode first. The
            // shared tenant check then receives this target's tags and tenant ids together with
            // the requested tenants.
            return TenantedDeployment.AppliesToTenants(TenantTags, TenantIds, tenants, Mappers.MapFromExecutionsTenantedDeploymentModeToTenantedDeploymentMode.Map(TenantedDeploymentMode), tagTesterFactory);
        }

        public bool CanBeSkippedDuringDeployment(DeploymentConnectivityPolicy connectivityPolicy)
        {
            // Any other skip behaviour means the target must be reached, so skipping is refused.
            if (connectivityPolicy.SkipMachineBehavior != SkipMachineBehavior.SkipUnavailableMachines)
            {
                return false;
            }
            // An empty role list scopes the policy to every target. For example, roles [] with
            // SkipUnavailableMachines returns true, while roles [web] only lets targets holding
            // web be skipped.
            if (!connectivityPolicy.TargetRoles.Any())
            {
                return true;
            }
            return AppliesToRoles(connectivityPolicy.TargetRoles);
        }

        protected ExecutionsDeploymentTarget(ExecutionsDeploymentTarget source) : base(source)
        {
            // The id reference is reused, while each collection below is copied into a new
            // instance so that edits to the clone leave the source untouched.
            ExecutionDeploymentTargetId = source.ExecutionDeploymentTargetId;
            DataVersion = source.DataVersion?.ToArray();
            Roles = source.Roles != null ? Roles = [.. source.Roles] : null;
            EnvironmentIds = source.EnvironmentIds != null ? [.. source.EnvironmentIds] : null;
            TenantTags = source.TenantTags != null ? TenantTags = [.. source.TenantTags] : null;
            TagIds = source.TagIds != null ? [.. source.TagIds] : null;
            TenantIds = source.TenantIds != null ? [.. source.TenantIds] : null;
            TenantedDeploymentMode = source.TenantedDeploymentMode;
        }

        public override ExecutionsDeploymentTarget DeepClone()
        {
            return new ExecutionsDeploymentTarget(this);
        }

        public virtual bool Equals(ExecutionsDeploymentTarget? other)
        {
            // The base call returns false for null, which also guards the member accesses on other
            // below, and it compares Id ignoring case.
            if (!base.Equals(other))
            {
                return false;
            }
            if (ExecutionDeploymentTargetId != other.ExecutionDeploymentTargetId)
            {
                return false;
            }
            if (!DataVersion.EnumerablesEqual(other.DataVersion))
            {
                return false;
            }
            if (!Roles.ReadOnlySetsEqual(other.Roles))
            {
                return false;
            }
            if (!EnvironmentIds.ReadOnlySetsEqual(other.EnvironmentIds))
            {
                return false;
            }
            if (!TenantTags.ReadOnlySetsEqual(other.TenantTags))
            {
                return false;
            }
            if (!TagIds.ReadOnlySetsEqual(other.TagIds))
            {
                return false;
            }
            if (!TenantIds.ReadOnlySetsEqual(other.TenantIds))
            {
                return false;
            }
            if (TenantedDeploymentMode != other.TenantedDeploymentMode)
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object? obj)
        {
            // A non-target object becomes null through as, and the typed overload then returns
            // false via the base null check.
            return Equals(obj as ExecutionsDeploymentTarget);
        }

        /// <summary>
        /// The base hash covers Id case-insensitively. Collection items are combined without regard
        /// to order or duplicates, so equal sets hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(base.GetHashCode());
            if (ExecutionDeploymentTargetId is not null)
            {
                hash.Add(ExecutionDeploymentTargetId);
            }
            // Bytes are added in sequence, so the same bytes in a different order hash
            // differently, matching the ordered comparison in Equals.
            if (DataVersion is not null)
            {
                foreach (var item in DataVersion)
                {
                    hash.Add(item);
                }
            }
            if (Roles is not null)
            {
                hash.Add(UnorderedHash(Roles, StringComparer.OrdinalIgnoreCase));
            }
            if (EnvironmentIds is not null)
            {
                hash.Add(UnorderedHash(EnvironmentIds, EqualityComparer<DeploymentEnvironmentId>.Default));
            }
            if (TenantTags is not null)
            {
                hash.Add(UnorderedHash(TenantTags, StringComparer.OrdinalIgnoreCase));
            }
            if (TagIds is not null)
            {
                hash.Add(UnorderedHash(TagIds, EqualityComparer<DeploymentTargetTagId>.Default));
            }
            if (TenantIds is not null)
            {
                hash.Add(UnorderedHash(TenantIds, EqualityComparer<TenantId>.Default));
            }
            hash.Add(TenantedDeploymentMode);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Drops nulls, removes duplicates under the comparer, then sums the item hashes with
        /// wrap-around. Addition ignores order: for roles ["Web", "db", "web"], the
        /// case-insensitive distinct pass keeps Web and db and yields h(Web)+h(db), the same result
        /// as for ["db", "Web"].
        /// </summary>
        private static int UnorderedHash<T>(IEnumerable<T> items, IEqualityComparer<T> comparer)
        {
            var result = 0;
            foreach (var item in items.Where(i => i is not null).Distinct(comparer))
            {
                // unchecked lets the sum overflow and wrap instead of throwing in checked builds.
                result = unchecked(result + comparer.GetHashCode(item!));
            }
            return result;
        }
    }
}
