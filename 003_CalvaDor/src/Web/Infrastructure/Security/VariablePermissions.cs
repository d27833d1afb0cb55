/*
 * Builds a per-variable predicate that decides whether a principal holds a variable permission for
 * every project, environment and tenant that a variable's scope reaches. StartPermissionCheck does
 * the one-off work: an optional up-front demand, lifecycle environments, a lazy machine index and
 * a memoized tenant-tag resolver. It then returns a closure that reuses that work, along with a
 * cache of earlier answers shared across calls. For each variable, the closure expands project,
 * environment, channel, machine and tenant-tag scope into id sets. CheckPermissions then tests
 * each combination, falling back to unscoped permissions when the variable has no environment
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Resources;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security
{
    public static class VariablePermissions
    {
        public static Func<VariableDeclaration, bool> StartPermissionCheck(Permission permission, IHaveVariables owner, ISinglePartitionPrincipal principal, IReadOnlyList<DeploymentTarget> allMachines, IReadOnlyCollection<DeploymentEnvironment> allEnvironments, IReadOnlyList<Channel> allChannels, IReadOnlyList<Tenant> allTenants, IReadOnlyList<TagSet> allTags, IReadOnlyList<Lifecycle> lifecycles = null, bool soft = false)
        {
            // Stays null unless the owner is a project; it then serves as the default project in
            // CheckPermissions.
            string projectId = null;
            var project = owner as Project;
            var libraryVariableSet = owner as LibraryVariableSet;
            ReferenceCollection projectGroupEnvironments = null;
            if (project != null)
            {
                projectId = project.Id;
            }

            // Environments allowed by any of the given lifecycles. They are used only for
            // variables with no environment scope, and stay null without lifecycles, so those
            // variables are checked against no environment.
            if (lifecycles != null)
            {
                var allowedEnvironmentIds = lifecycles.SelectMany(l => l.GetAllowedEnvironments(allEnvironments)).Distinct();
                projectGroupEnvironments = new ReferenceCollection(allowedEnvironmentIds);
            }

            // Unless soft, the permission is demanded once for the owning project, with wildcard
            // environment and tenant ids, before any variable is checked.
            if (!soft)
            {
                principal.VerifyAuthorizedFor(permission, new[] { projectId, "environments-*", "tenants-*" });
            }

            // Shared by every call of the returned closure, so a scope combination that repeats
            // across variables is checked against the principal only once.
            var permissionChecks = new Dictionary<Tuple<string, string, string, bool>, bool>();
            // Built the first time a variable has machine scope; ToDictionary throws if two
            // targets share an id.
            var machinesById = new Lazy<Dictionary<string, DeploymentTarget>>(() => allMachines.ToDictionary(m => m.Id, m => m));
            var tenantTagResolver = new TenantTagResolver(allTenants);
            var resolveTenantTag = FunctionExtensions.Memoize<string, string[]>(tenantTagId => tenantTagResolver.Resolve(tenantTagId));

            return v =>
            {
                v.Scope.TryGetValue(ScopeField.Project, out var projectScope);
                var projects = projectScope != null ? new ReferenceCollection(projectScope) : new ReferenceCollection();

                v.Scope.TryGetValue(ScopeField.Environment, out var environmentScope);
                // Channel-derived environments are looked up only when the variable has no direct
                // environment scope.
                var derivedEnvironmentIds = environmentScope.IsNullOrEmpty()
                    ? DeriveEnvironmentsFromChannels(allEnvironments, allChannels, lifecycles, v, project)
                    : Enumerable.Empty<string>().ToArray();

                var (tenantIds, machineEnvironmentIds) = ResolveMachineScope(v, machinesById, resolveTenantTag);

                if (v.Scope.TryGetValue(ScopeField.TenantTag, out var tenantTags) && !tenantTags.IsNullOrEmpty())
                {
                    tenantIds.AddRange(tenantTags.SelectMany(resolveTenantTag));
                }

                // Computed before machine environments are merged in. A variable scoped only to
                // machines therefore still counts as unscoped and can pass through the unscoped
                // permissions.
                var isUnscoped = environmentScope.IsNullOrEmpty() && derivedEnvironmentIds.IsNullOrEmpty();
                var environments = DetermineEnvironments(isUnscoped, derivedEnvironmentIds, environmentScope, projectGroupEnvironments);
                environments = new ReferenceCollection(environments.Union(machineEnvironmentIds));

                return CheckPermissions(permission, principal, projects, projectId, environments, tenantIds.ToList(), isUnscoped, permissionChecks, libraryVariableSet);
            };
        }

        static (HashSet<string>, HashSet<string>) ResolveMachineScope(VariableDeclaration v, Lazy<Dictionary<string, DeploymentTarget>> machinesById, Func<string, string[]> resolveTenantTag)
        {
            var tenantIds = new HashSet<string>();
            var environmentIds = new HashSet<string>();

            // Machine ids not found among the targets are ignored. Each machine that is found adds
            // its environments, its tenants and the tenants its tenant tags resolve to.
            if (v.Scope.TryGetValue(ScopeField.Machine, out var machineScope))
            {
                foreach (var machineId in machineScope)
                {
                    if (machinesById.Value.TryGetValue(machineId, out var machine))
                    {
                        environmentIds.AddRange(machine.EnvironmentIds);

                        if (!machine.TenantIds.IsNullOrEmpty())
                        {
                            tenantIds.AddRange(machine.TenantIds);
                        }

                        if (!machine.TenantTags.IsNullOrEmpty())
                        {
                            tenantIds.AddRange(machine.TenantTags.SelectMany(resolveTenantTag));
                        }
                    }
                }
            }

            return (tenantIds, environmentIds);
        }

        static ReferenceCollection DetermineEnvironments(bool isUnscoped, string[] derivedEnvironmentIds, ScopeValue directEnvironmentIds, ReferenceCollection projectGroupEnvironments)
        {
            // A scoped variable uses its direct environments when present, otherwise the
            // channel-derived ones. An unscoped variable uses the lifecycle environments, or none
            // when lifecycles were not supplied.
            if (!isUnscoped)
            {
                var environmentIds = !directEnvironmentIds.IsNullOrEmpty()
                    ? directEnvironmentIds.AsEnumerable()
                    : derivedEnvironmentIds;
                return new ReferenceCollection(environmentIds);
            }

            return projectGroupEnvironments ?? new ReferenceCollection();
        }

        static string[] DeriveEnvironmentsFromChannels(IReadOnlyCollection<DeploymentEnvironment> allEnvironments, IReadOnlyList<Channel> allChannels, IEnumerable<Lifecycle> lifecycles, VariableDeclaration v, Project project)
        {
            v.Scope.TryGetValue(ScopeField.Channel, out var variableChannels);
            if (variableChannels != null && variableChannels.Count > 0)
            {
                // A channel with no lifecycle of its own takes the project's lifecycle id, which
                // is null when the owner is not a project.
                var scopedLifecycleIds = allChannels
                    .Where(c => variableChannels.Contains(c.Id))
                    .Select(c => c.LifecycleId ?? project?.LifecycleId)
                    .Distinct(StringComparer.Ordinal);

                // When lifecycles is null, no environments are derived from the channels.
                return (lifecycles ?? Enumerable.Empty<Lifecycle>())
                    .Where(l => scopedLifecycleIds.Contains(l.Id))
                    .SelectMany(l => l.GetAllowedEnvironments(allEnvironments))
                    .Distinct()
                    .ToArray();
            }

            return Enumerable.Empty<string>().ToArray();
        }

        public static bool CheckPermissions(Permission permission, ISinglePartitionPrincipal principal, ReferenceCollection projects, string projectId, ReferenceCollection environments, List<string> tenantsIds, bool isUnscoped, Dictionary<Tuple<string, string, string, bool>, bool> permissionChecks, LibraryVariableSet libraryVariableSet)
        {
            // Tests every combination of project, environment and tenant. An empty set is replaced
            // by the owner's project, a null environment or a null tenant. Example: no project
            // scope, owner P, environments E1 and E2, and no tenants give the checks (P, E1, null)
            // and (P, E2, null).
            foreach (var prj in projects.DefaultIfEmpty(projectId))
            {
                foreach (var env in environments.DefaultIfEmpty(null))
                {
                    foreach (var tenantId in tenantsIds.DefaultIfEmpty(null))
                    {
                        // isUnscoped is part of the key because it changes which fallback
                        // permissions IsAuthorizedForPermission may use.
                        var key = Tuple.Create(prj, env, tenantId, isUnscoped);
                        if (!permissionChecks.TryGetValue(key, out var isAuthorized))
                        {
                            isAuthorized = IsAuthorizedForPermission(permission, principal, isUnscoped, libraryVariableSet, prj, env, tenantId);
                            permissionChecks.Add(key, isAuthorized);
                        }

                        // The first denied combination ends the check, so returning true needs
                        // every combination to pass.
                        if (!isAuthorized)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        static bool IsAuthorizedForPermission(Permission permission, ISinglePartitionPrincipal principal, bool isUnscoped, LibraryVariableSet libraryVariableSet, string prj, string env, string tenantId)
        {
            // The exact permission for this combination is tried first; null entries come from
            // empty scope dimensions.
            if (principal.IsAuthorizedFor(permission, new[] { prj, env, tenantId }))
            {
                return true;
            }

            // Scoped variables get no fallback, so a direct denial is final.
            if (!isUnscoped)
            {
                return false;
            }

            // An unscoped variable can instead be allowed by the matching unscoped permission on
            // the project alone, ignoring environment and tenant.
            if (permission == Permission.VariableView)
            {
                return principal.IsAuthorizedFor(Permission.VariableViewUnscoped, new[] { prj });
            }

            if (permission == Permission.VariableEdit)
            {
                return principal.IsAuthorizedFor(Permission.VariableEditUnscoped, new[] { prj });
            }

            // For a library variable set, view access also follows from unscoped variable view on
            // the project wildcard. Any other permission is denied.
            return libraryVariableSet != null
                   && permission == Permission.LibraryVariableSetView
                   && principal.IsAuthorizedFor(Permission.VariableViewUnscoped, new[] { "projects-*" });
        }
    }
}
