/*
 * Collects restrictions on deployment targets through chained Limit calls, each returning the same
 * instance, and then tests targets one at a time with IsMatch. Each call for environments, roles,
 * included or excluded targets sets a private flag and adds ids to a public collection, so
 * repeated calls accumulate. Once environments, roles or included targets are flagged, an empty
 * collection rejects every target, which is why the UnlessEmpty variants skip empty input.
 * Disabled targets are rejected by default.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Tenants;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public class DeploymentTargetCriteria
    {
        /// <summary>
        /// These flags are only ever set and never cleared, so a restriction stays on for the life
        /// of the instance.
        /// </summary>
        private bool isEnvironmentsRestricted;
        private bool isRolesRestricted;
        private bool isTenantRestricted;
        private bool areDeploymentTargetsIncluded;
        private bool areDeploymentTargetsExcluded;
        public MachineStatus? MachineStatusFilter { get; private set; }
        public ITenantTagTester TenantTagTester { get; private set; }

        public DeploymentTargetCriteria LimitByEnvironments(params string[] environmentIds)
        {
            // The cast makes overload resolution pick the collection overload; without it the call
            // would bind back to this params method and recurse.
            return LimitByEnvironments((IReadOnlyCollection<string>)environmentIds);
        }

        public DeploymentTargetCriteria LimitByEnvironments(
            IReadOnlyCollection<string> environmentIds)
        {
            // The flag is set before the null check, so null still restricts environments, and
            // with no ids added earlier IsMatch rejects every target. Calls add up: limiting by
            // Env-1 and then by Env-2 matches targets in either.
            isEnvironmentsRestricted = true;
            if (environmentIds != null)
            {
                Environments.AddRange(environmentIds);
            }

            return this;
        }

        public DeploymentTargetCriteria LimitByEnvironmentsUnlessEmpty(IReadOnlyCollection<string> environmentIds)
        {
            // Empty input returns the instance unchanged, which keeps environments unrestricted
            // instead of turning on a restriction that matches nothing.
            return environmentIds.None() ? this : LimitByEnvironments(environmentIds);
        }

        public DeploymentTargetCriteria LimitByRoles(params string[] roleIds)
        {
            return LimitByRoles((IReadOnlyCollection<string>)roleIds);
        }

        public DeploymentTargetCriteria LimitByRoles(IReadOnlyCollection<string> roleIds)
        {
            isRolesRestricted = true;
            if (roleIds != null)
            {
                Roles.AddRange(roleIds);
            }

            return this;
        }

        public DeploymentTargetCriteria LimitByRolesUnlessEmpty(IReadOnlyCollection<string> roleIds)
        {
            return roleIds.None() ? this : LimitByRoles(roleIds);
        }

        public DeploymentTargetCriteria LimitByTenants(
            ITenantTagTester tenantTagTester)
        {
            isTenantRestricted = true;
            // A later call replaces the tester; IsMatch passes it to the target's AppliesToTenant
            // check.
            TenantTagTester = tenantTagTester;
            return this;
        }

        public DeploymentTargetCriteria LimitByIncludedDeploymentTargets(params string[] deploymentTargetIds)
        {
            // Ids given this way use Union, so they are added to any ids already included.
            return LimitByIncludedDeploymentTargets(deploymentTargetIds, ExistingItemsOptions.Union);
        }

        public DeploymentTargetCriteria LimitByIncludedDeploymentTargets(IReadOnlyCollection<string> deploymentTargetIds,
            ExistingItemsOptions behavior = ExistingItemsOptions.Union)
        {
            // This is set even for null input, so a null list with no earlier ids makes IsMatch
            // reject every target.
            areDeploymentTargetsIncluded = true;
            if (deploymentTargetIds != null)
            {
                ApplyBehavior(behavior, IncludedDeploymentTargets, deploymentTargetIds);
            }

            return this;
        }

        public DeploymentTargetCriteria LimitByIncludedDeploymentTargetsUnlessEmpty(IReadOnlyCollection<string> deploymentTargetIds,
            ExistingItemsOptions behavior = ExistingItemsOptions.Union)
        {
            // Unlike the other UnlessEmpty methods, this one checks for null explicitly and
            // returns the instance unchanged.
            return deploymentTargetIds == null || deploymentTargetIds.None() ? this : LimitByIncludedDeploymentTargets(deploymentTargetIds, behavior);
        }

        public DeploymentTargetCriteria LimitByExcludedDeploymentTargets(params string[] deploymentTargetIds)
        {
            return LimitByExcludedDeploymentTargets((IReadOnlyCollection<string>)deploymentTargetIds);
        }

        public DeploymentTargetCriteria LimitByExcludedDeploymentTargets(IReadOnlyCollection<string> deploymentTargetIds)
        {
            areDeploymentTargetsExcluded = true;
            if (deploymentTargetIds != null)
            {
                ExcludedDeploymentTargets.AddRange(deploymentTargetIds);
            }

            return this;
        }

        public DeploymentTargetCriteria LimitByExcludedDeploymentTargetsUnlessEmpty(IReadOnlyCollection<string> deploymentTargetIds)
        {
            // An empty exclusion list would exclude nothing anyway; skipping it only avoids
            // setting the flag.
            return deploymentTargetIds.None() ? this : LimitByExcludedDeploymentTargets(deploymentTargetIds);
        }

        /// <summary>
        /// Filters by whether this deployment target is enabled or not.
        /// </summary>
        /// <param name="onlyIncludeEnabledDeploymentTargets">When set to true it will only return enabled deployment targets. When set to false enabled or disabled deployment targets will be returned.</param>
        public DeploymentTargetCriteria LimitByEnabledDeploymentTargets(bool onlyIncludeEnabledDeploymentTargets)
        {
            OnlyIncludeEnabledDeploymentTargets = onlyIncludeEnabledDeploymentTargets;

            return this;
        }

        public DeploymentTargetCriteria LimitByMachineHealthStatus(MachineStatus? status)
        {
            // Passing null clears any earlier status filter.
            MachineStatusFilter = status;
            return this;
        }

        public bool IsMatch(DeploymentTarget deploymentTarget)
        {
            // Every check must pass; each returns true when the target fails, and the first
            // failure ends the method.
            if (IsNotSpecificallyIncluded(deploymentTarget))
            {
                return false;
            }

            if (IsExcludedByIsDisabledFlag(deploymentTarget))
            {
                return false;
            }

            if (IsExcluded(deploymentTarget))
            {
                return false;
            }

            if (IsExcludedByEnvironment(deploymentTarget))
            {
                return false;
            }

            if (IsExcludedByRole(deploymentTarget))
            {
                return false;
            }

            if (IsExcludedByTenant(deploymentTarget))
            {
                return false;
            }

            if (IsExcludedByHealthStatus(deploymentTarget))
            {
                return false;
            }

            return true;
        }

        bool IsNotSpecificallyIncluded(DeploymentTarget deploymentTarget)
        {
            // For example, if Machines-1 is included, target Machines-2 is rejected; if the flag
            // is set and nothing is included, every target is rejected.
            return areDeploymentTargetsIncluded && (IncludedDeploymentTargets.Count == 0 || !IncludedDeploymentTargets.Contains(deploymentTarget.Id));
        }

        bool IsExcludedByIsDisabledFlag(DeploymentTarget deploymentTarget)
        {
            // Disabled targets are rejected only while OnlyIncludeEnabledDeploymentTargets is
            // true, which is its default.
            return deploymentTarget.IsDisabled && OnlyIncludeEnabledDeploymentTargets;
        }

        bool IsExcluded(DeploymentTarget deploymentTarget)
        {
            return areDeploymentTargetsExcluded && ExcludedDeploymentTargets.Contains(deploymentTarget.Id);
        }

        bool IsExcludedByEnvironment(DeploymentTarget deploymentTarget)
        {
            // A target passes when it shares at least one environment id; with Env-1 and Env-2
            // listed, a target in Env-2 alone passes.
            return isEnvironmentsRestricted && (Environments.Count == 0 || !deploymentTarget.EnvironmentIds.Overlaps(Environments));
        }

        bool IsExcludedByRole(DeploymentTarget deploymentTarget)
        {
            // Uses the same overlap rule as environments, applied to the target's roles.
            return isRolesRestricted && (Roles.Count == 0 || !deploymentTarget.Roles.Overlaps(Roles));
        }

        bool IsExcludedByTenant(DeploymentTarget deploymentTarget)
        {
            // This check is skipped unless LimitByTenants was called; the stored tester is handed
            // over as it is, even if null.
            return isTenantRestricted && !deploymentTarget.AppliesToTenant(TenantTagTester);
        }

        bool IsExcludedByHealthStatus(DeploymentTarget deploymentTarget)
        {
            // Compares for exact equality with the target's current health status; when no filter
            // is set, every status passes.
            return MachineStatusFilter.HasValue && deploymentTarget.Health.Status != MachineStatusFilter.Value;
        }

        /// <summary>
        /// Intersect keeps only ids found in both, so existing {A, B} with incoming {B, C} leaves
        /// {B}, and intersecting a still-empty collection leaves it empty. Union adds the incoming
        /// ids, and any other option leaves the collection unchanged.
        /// </summary>
        void ApplyBehavior(
            ExistingItemsOptions behaviour, ReferenceCollection left,
            IReadOnlyCollection<string> right)
        {
            // ReSharper disable once PureAttributeOnVoidMethod
            if (behaviour == ExistingItemsOptions.Intersect)
            {
                left.IntersectWith(right);
            }

            if (behaviour == ExistingItemsOptions.Union)
            {
                left.AddRange(right);
            }
        }

        public ReferenceCollection DeploymentTargetPolicies { get; } = new ReferenceCollection();
        public ReferenceCollection IncludedDeploymentTargets { get; } = new ReferenceCollection();
        public ReferenceCollection ExcludedDeploymentTargets { get; } = new ReferenceCollection();
        /// <summary>
        /// Defaults to true, so disabled targets are rejected unless
        /// LimitByEnabledDeploymentTargets(false) is called.
        /// </summary>
        public bool OnlyIncludeEnabledDeploymentTargets { get; private set; } = true;
        public ReferenceCollection Environments { get; } = new ReferenceCollection();
        public ReferenceCollection Roles { get; } = new ReferenceCollection();
    }
}
