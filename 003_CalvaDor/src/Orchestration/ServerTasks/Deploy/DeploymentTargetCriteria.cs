/*
 * Builds a filter over deployment targets through chained Limit calls and checks targets against
 * it. Each Limit call sets a private flag as well as storing its values, so "restricted to an
 * empty list" can differ from "not restricted". Both public IsMatch overloads map their target
 * shape onto one private check. That check rejects the target at the first failing rule, in this
 * order: explicit inclusion, disabled flag, explicit exclusion, environment, role, tenant, health
 * status, target tag. Limit calls change and return the same instance, so settings pile up across
 * calls and must be in place before matching. Describe renders the same settings as lines of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Features.Tags;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class DeploymentTargetCriteria
    {
        public ReferenceCollection IncludedDeploymentTargets { get; } = new ReferenceCollection();
        public ReferenceCollection ExcludedDeploymentTargets { get; } = new ReferenceCollection();
        public ReferenceCollection IncludedDeploymentTargetTagIds { get; } = new ReferenceCollection();
        public ReferenceCollection IncludedTargetTagNames { get; } = new ReferenceCollection();
        /// <summary>
        /// These flags are set by the Limit methods and never cleared. When a flag is set but its
        /// list is empty, the matching helpers reject every target, so LimitByRoles() with no
        /// arguments makes IsMatch return false for all targets.
        /// </summary>
        private bool isEnvironmentsRestricted;
        private bool isRolesRestricted;
        private bool isTenantRestricted;
        private bool areDeploymentTargetsIncluded;
        private bool areDeploymentTargetsExcluded;
        private bool areDeploymentTargetTagIdsIncluded;
        /// <summary>
        /// Defaults to true, so disabled targets fail IsMatch unless
        /// LimitByEnabledDeploymentTargets(false) is called.
        /// </summary>
        public bool OnlyIncludeEnabledDeploymentTargets { get; protected set; } = true;
        /// <summary>
        /// An empty list means no health filter. Any entries require the target's status to be one
        /// of them.
        /// </summary>
        public IList<ExecutionsMachineStatus> MachineStatusFilters { get; protected set; } = new List<ExecutionsMachineStatus>();
        public ReferenceCollection<DeploymentEnvironmentId> Environments { get; } = new ReferenceCollection<DeploymentEnvironmentId>();
        public ReferenceCollection Roles { get; } = new ReferenceCollection();
        /// <summary>
        /// Each LimitByTenants call replaces this array, unlike the collections above, which
        /// accumulate across calls.
        /// </summary>
        public TenantTags[] Tenants { get; protected set; } = Array.Empty<TenantTags>();

        public DeploymentTargetCriteria LimitByEnvironments(params DeploymentEnvironmentId[] environmentIds)
        {
            // The cast selects the collection overload; without it the array would bind back to
            // this params overload and recurse.
            return LimitByEnvironments((IReadOnlyCollection<DeploymentEnvironmentId>)environmentIds);
        }

        public DeploymentTargetCriteria LimitByEnvironments(IReadOnlyCollection<DeploymentEnvironmentId> environmentIds)
        {
            isEnvironmentsRestricted = true;
            // Ids are added to those from earlier calls, so a second call widens the allowed
            // environments rather than replacing them.
            Environments.AddRange(environmentIds);
            return this;
        }

        public DeploymentTargetCriteria LimitByEnvironmentsUnlessEmpty(IReadOnlyCollection<DeploymentEnvironmentId> environmentIds)
        {
            // An empty list leaves the criteria untouched, whereas LimitByEnvironments with an
            // empty list sets the flag and then matches no target.
            if (environmentIds.None())
                return this;

            return LimitByEnvironments(environmentIds);
        }

        public DeploymentTargetCriteria LimitByRoles(params string[] roleIds)
        {
            // The cast selects the IEnumerable overload instead of recursing into this one.
            return LimitByRoles((IEnumerable<string>)roleIds);
        }

        public DeploymentTargetCriteria LimitByRoles(IEnumerable<string> roleIds)
        {
            isRolesRestricted = true;
            Roles.AddRange(roleIds);
            return this;
        }

        public DeploymentTargetCriteria LimitByRolesUnlessEmpty(IReadOnlyCollection<string> roleIds)
        {
            if (roleIds.None())
                return this;

            return LimitByRoles(roleIds);
        }

        public DeploymentTargetCriteria LimitByTenants(IEnumerable<TenantTags> tenants)
        {
            isTenantRestricted = true;
            // Null entries are dropped before the array is stored.
            Tenants = tenants.WhereNotNull().ToArray();
            return this;
        }

        public DeploymentTargetCriteria LimitByIncludedDeploymentTargets(params string[] deploymentTargetIds)
        {
            return LimitByIncludedDeploymentTargets(deploymentTargetIds, ExistingItemsOptions.Union);
        }

        public DeploymentTargetCriteria LimitByIncludedDeploymentTargets(IReadOnlyCollection<string> deploymentTargetIds, ExistingItemsOptions behavior = ExistingItemsOptions.Union)
        {
            // The flag is set even when the ids are null. With no ids from earlier calls, every
            // target then fails IsMatch.
            areDeploymentTargetsIncluded = true;

            if (deploymentTargetIds != null)
                ApplyBehavior(behavior, IncludedDeploymentTargets, deploymentTargetIds);

            return this;
        }

        public DeploymentTargetCriteria LimitByIncludedDeploymentTargetsUnlessEmpty(IReadOnlyCollection<string> deploymentTargetIds, ExistingItemsOptions behavior = ExistingItemsOptions.Union)
        {
            // A null or empty list leaves the criteria unchanged, so inclusion stays off if it was
            // not already on.
            if (deploymentTargetIds == null)
                return this;

            if (deploymentTargetIds.None())
                return this;

            return LimitByIncludedDeploymentTargets(deploymentTargetIds, behavior);
        }

        public DeploymentTargetCriteria LimitByExcludedDeploymentTargets(params string[] deploymentTargetIds)
        {
            // The cast selects the collection overload instead of recursing into this one.
            return LimitByExcludedDeploymentTargets((IReadOnlyCollection<string>)deploymentTargetIds);
        }

        public DeploymentTargetCriteria LimitByExcludedDeploymentTargets(IReadOnlyCollection<string> deploymentTargetIds)
        {
            areDeploymentTargetsExcluded = true;

            // A null list still turns exclusion on but adds nothing. Because IsExcluded only
            // checks Contains, an empty exclusion list excludes no target.
            if (deploymentTargetIds != null)
                ExcludedDeploymentTargets.AddRange(deploymentTargetIds);

            return this;
        }

        public DeploymentTargetCriteria LimitByExcludedDeploymentTargetsUnlessEmpty(IReadOnlyCollection<string> deploymentTargetIds)
        {
            if (deploymentTargetIds.None())
                return this;

            return LimitByExcludedDeploymentTargets(deploymentTargetIds);
        }

        /// <summary>
        /// The only caller is the UnlessEmpty wrapper below, so here the tag id list is never null
        /// or empty.
        /// </summary>
        DeploymentTargetCriteria LimitByIncludedTargetTagIds(IReadOnlyCollection<string> targetTagIds, ExistingItemsOptions behavior = ExistingItemsOptions.Union)
        {
            areDeploymentTargetTagIdsIncluded = true;

            ApplyBehavior(behavior, IncludedDeploymentTargetTagIds, targetTagIds);

            return this;
        }

        public DeploymentTargetCriteria LimitByIncludedTargetTagIdsUnlessEmpty(IReadOnlyCollection<string> targetTagIds, ExistingItemsOptions behavior = ExistingItemsOptions.Union)
        {
            if (targetTagIds == null)
                return this;

            if (targetTagIds.None())
                return this;

            return LimitByIncludedTargetTagIds(targetTagIds, behavior);
        }

        /// <summary>
        /// Tag names feed only Describe; IsMatch compares tag ids from
        /// IncludedDeploymentTargetTagIds.
        /// </summary>
        public DeploymentTargetCriteria SetIncludedTargetTagNames(IReadOnlyCollection<string> targetTagNames)
        {
            if (targetTagNames != null)
                IncludedTargetTagNames.AddRange(targetTagNames);
            return this;
        }

        public DeploymentTargetCriteria LimitByEnabledDeploymentTargets(bool onlyIncludeEnabledDeploymentTargets)
        {
            OnlyIncludeEnabledDeploymentTargets = onlyIncludeEnabledDeploymentTargets;
            return this;
        }

        public DeploymentTargetCriteria LimitByMachineHealthStatus(params ExecutionsMachineStatus[] status)
        {
            // Replaces any earlier filters, so calling this with no arguments removes the health
            // filter.
            MachineStatusFilters = status;
            return this;
        }

        public bool IsMatch(DeploymentTarget deploymentTarget, BaseTagTesterFactory tagTesterFactory)
        {
            // Passes a null status to the mapper when Health is null, and wraps the tag ids in a
            // ReferenceCollection, so this overload and the next feed the same private check.
            return IsMatch(
                deploymentTarget.Id,
                deploymentTarget.IsDisabled,
                deploymentTarget.EnvironmentIds,
                deploymentTarget.Roles,
                deploymentTarget.AppliesToTenant,
                MapFromMachineStatusToExecutionsMachineStatus.Map(deploymentTarget.Health?.Status),
                new ReferenceCollection<DeploymentTargetTagId>(deploymentTarget.GetTagIds().Select(tagId => tagId.ToDeploymentTargetTagId())),
                tagTesterFactory);
        }

        public bool IsMatch(ExecutionsDeploymentTarget deploymentTarget, BaseTagTesterFactory tagTesterFactory)
        {
            return IsMatch(
                deploymentTarget.Id,
                deploymentTarget.IsDisabled,
                deploymentTarget.EnvironmentIds,
                deploymentTarget.Roles,
                deploymentTarget.AppliesToTenants,
                deploymentTarget.HealthStatus,
                deploymentTarget.TagIds,
                tagTesterFactory);
        }

        /// <summary>
        /// Returns true only when every check passes. The order only decides which check rejects
        /// first.
        /// </summary>
        bool IsMatch(
            string deploymentTargetId,
            bool isDisabled,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds,
            ReferenceCollection roles,
            Func<TenantTags[], BaseTagTesterFactory, bool> appliesToTenants,
            ExecutionsMachineStatus? healthStatus,
            ReferenceCollection<DeploymentTargetTagId> targetTagIds,
            BaseTagTesterFactory tagTesterFactory)
        {
            if (IsNotSpecificallyIncluded(deploymentTargetId))
                return false;

            if (IsExcludedByIsDisabledFlag(isDisabled))
                return false;

            if (IsExcluded(deploymentTargetId))
                return false;

            if (IsExcludedByEnvironment(environmentIds))
                return false;

            if (IsExcludedByRole(roles))
                return false;

            if (IsExcludedByTenant(appliesToTenants, tagTesterFactory))
                return false;

            if (IsExcludedByHealthStatus(healthStatus))
                return false;

            if (IsNotSpecificallyIncludedByTargetTags(targetTagIds))
                return false;

            return true;
        }

        /// <summary>
        /// When inclusion is on, a target passes only if its id is listed. For example, with
        /// included {"Machines-1"}, "Machines-2" is rejected, and an empty list rejects all
        /// targets.
        /// </summary>
        bool IsNotSpecificallyIncluded(string deploymentTargetId) => areDeploymentTargetsIncluded && (IncludedDeploymentTargets.None() || !IncludedDeploymentTargets.Contains(deploymentTargetId));
        bool IsExcludedByIsDisabledFlag(bool isDisabled) => isDisabled && OnlyIncludeEnabledDeploymentTargets;
        bool IsExcluded(string deploymentTargetId) => areDeploymentTargetsExcluded && ExcludedDeploymentTargets.Contains(deploymentTargetId);
        /// <summary>
        /// The target needs at least one environment id in common with the criteria. For example, a
        /// target in {Env-1, Env-2} passes criteria {Env-2}.
        /// </summary>
        bool IsExcludedByEnvironment(ReferenceCollection<DeploymentEnvironmentId> environmentIds) => isEnvironmentsRestricted && (Environments.None() || !environmentIds.Overlaps(Environments));
        bool IsExcludedByRole(ReferenceCollection roles) => isRolesRestricted && (Roles.None() || !roles.Overlaps(Roles));
        /// <summary>
        /// The decision belongs to the target's own tenant function, which gets the stored tenants
        /// and the tag tester factory.
        /// </summary>
        bool IsExcludedByTenant(Func<TenantTags[], BaseTagTesterFactory, bool> appliesToTenants, BaseTagTesterFactory tagTesterFactory) => isTenantRestricted && !appliesToTenants(Tenants.NotNullAndLog(), tagTesterFactory);
        bool IsExcludedByHealthStatus(ExecutionsMachineStatus? healthStatus)
        {
            if (!MachineStatusFilters.Any())
                return false;

            // Once any filter is set, a target with no health status is rejected, as is one whose
            // status is not listed.
            return !healthStatus.HasValue || !MachineStatusFilters.Contains(healthStatus.Value);
        }

        /// <summary>
        /// Compares each tag id's Value with the stored strings; one shared tag is enough to pass.
        /// </summary>
        bool IsNotSpecificallyIncludedByTargetTags(ReferenceCollection<DeploymentTargetTagId> targetTags) => areDeploymentTargetTagIdsIncluded && (IncludedDeploymentTargetTagIds.None() || !IncludedDeploymentTargetTagIds.Any(tag => targetTags.Any(targetTag => targetTag.Value == tag)));

        /// <summary>
        /// Behaviours other than Intersect and Union leave the list unchanged.
        /// </summary>
        void ApplyBehavior(ExistingItemsOptions behaviour, ReferenceCollection left, IReadOnlyCollection<string> right)
        {
            if (behaviour == ExistingItemsOptions.Intersect)
                left.IntersectWith(right);

            if (behaviour == ExistingItemsOptions.Union)
                left.AddRange(right);
        }

        public string Describe()
        {
            var sb = new StringBuilder();
            // Each line says whether a rule is active and, if it is, lists its values or shows a
            // placeholder for an empty list.
            sb.AppendLine(areDeploymentTargetsIncluded ? " * specifically matching these ids: " + (IncludedDeploymentTargets.Any() ? IncludedDeploymentTargets.ReadableJoin("and") : "(no id's provided)") : " * with any id");
            sb.AppendLine(OnlyIncludeEnabledDeploymentTargets ? " * that are enabled" : " * that are enabled or disabled");
            sb.AppendLine(areDeploymentTargetsExcluded ? " * excluding those with ids: " + (ExcludedDeploymentTargets.Any() ? ExcludedDeploymentTargets.ReadableJoin("and") : "(no id's provided)") : " * with no id exclusions");
            sb.AppendLine(isEnvironmentsRestricted ? " * in an environment that overlaps these ids: " + (Environments.Any() ? Environments.ReadableJoin("and") : "(no id's provided)") : " * with no environment exclusions");
            sb.AppendLine(isRolesRestricted ? " * has a role that overlaps: " + (Roles.Any() ? Roles.ReadableJoin("and") : "(no role's provided)") : " * with no role exclusions");
            sb.AppendLine(isTenantRestricted ? " * has a tenant that matches these ids: " + (Tenants.Any() ? Tenants.Select(x => x.Id).ReadableJoin("and") : "(no id's provided)") : " * with no tenant exclusions");
            // Lists the names from SetIncludedTargetTagNames, not the ids IsMatch uses, so this
            // line can show the placeholder while tag ids are still filtering.
            sb.AppendLine(areDeploymentTargetTagIdsIncluded ? " * has a target tag that overlaps: " + (IncludedTargetTagNames.Any() ? IncludedTargetTagNames.ReadableJoin("and") : "(no tag's provided)") : " * with no target tag restrictions");
            sb.AppendLine(MachineStatusFilters.Any() ? " * has a health status of: " + MachineStatusFilters.ReadableJoin("or") : " * with any health status");
            return sb.ToString();
        }
    }
}
