/*
 * Builds a report of where one account is referenced, limited to what the current user may see.
 * ExecuteRegistered loads every document that references the account and sorts the documents by
 * relationship into variable sets, deployment processes and deployment targets. The LoadScoped
 * helpers then filter each kind with a permission check on singlePartitionPrincipal before
 * querying related releases, library variable sets or projects. The filtered results are joined
 * back to fill the Targets, ProjectVariableSets, LibraryVariableSets, DeploymentProcesses and
 * Releases collections of one AccountUsageResource. The reference search runs with all
 * permissions, so visibility is decided only by the per-item checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Newtonsoft.Json;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Persistence.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Accounts;
using Octopus.Shared.Extensions;
using Octopus.Shared.Util;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// Responds to a request for one account id with an AccountUsageResource, and returns it
    /// through the registered JSON response.
    /// </summary>
    public class AccountUsageListAction : CustomActionWithIdResponder<AccountUsageListAction>
    {
        /// <summary>
        /// Deployment targets may include any number of roles or environments. (There's a soft guarantee that a target may only be deployed to if their roles and environment match those of the release).
        /// Because we treat roles, environments, tenants, and projects independently, determining which of those a user has access to can be ambiguous.
        /// 
        /// This preferentially assumes the user doesn't have access to the target and naively rules out targets for which the user only has access to roles or projects.
        /// If a user has access to a target through a project or a role, well, that's their loss. Getting rid of that logical ambiguity would require archeological work
        /// through DefgaultDeploymentTargetIndex._documentRelationships.
        /// 
        /// As a result, users will (incorrectly) see a "No Access" entry for some Targets they have access to. But at least we can detect machines they don't have access to.
        /// 
        /// Usually this would be nicer to handle client-side, but Targets don't come with projects or roles. There's no way for the
        /// client to work out which environments a project is available in.
        /// </summary>
        public const string TargetIdPrefix = "Machines-";

        //We have a relationship to DeploymentProcess and DeploymentTemplate from the documents they reference.
        //not sure why. It make thing nearly impossible to work out. So we need to quickly be able to work this out
        public const string DeploymentprocessIdPrefix = "deploymentprocess-";
        public const string VariableSetIdPrefix = "variableset-Projects-";
        /// <summary>
        /// A variable set whose OwnerId starts with this prefix is treated as a project variable
        /// set, and its OwnerId is used directly as a project id.
        /// </summary>
        public const string ProjectPrefix = "Projects-";
        /// <summary>
        /// A variable set whose OwnerId starts with this prefix is treated as belonging to a
        /// library variable set, and its OwnerId is used as that set's Id.
        /// </summary>
        public const string LibraryVariableSetPrefix = "LibraryVariableSets-";

        private readonly IOctopusRelationalTransaction transaction;
        private readonly IDocumentUsageFinder usageFinder;
        /// <summary>
        /// Every scoping decision goes through this principal's IsAuthorizedFor, with the
        /// permission chosen by each LoadScoped helper.
        /// </summary>
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        /// <summary>
        /// Registers the 200 OK JSON shape once per type; ExecuteRegistered returns its result
        /// through this registration.
        /// </summary>
        static readonly OctopusJsonRegistration<AccountUsageResource> ResourceResponse = RegisterReturnedResponse<AccountUsageResource>(HttpStatusCode.OK);

        public AccountUsageListAction(
            IOctopusRelationalTransaction transaction,
            IDocumentUsageFinder usageFinder,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.usageFinder = usageFinder;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No single permission gates the action; what the caller sees depends on the per-item
        /// checks in the LoadScoped helpers.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var accountUsage = new AccountUsageResource();

            // Materialized once so that the grouping and the casts below do not enumerate the
            // usage finder's results again.
            var accountUsages = LoadAccountUsages(id).ToList();
            // Groups are keyed by the relationship string and matched against
            // RelationshipIdentifier names below; groups with any other key are ignored.
            var accountUsagesGroups = accountUsages.GroupBy(x => x.Relationship).ToList();
            // With no references at all, the empty resource is returned as is.
            if (accountUsagesGroups.Any())
            {
                // Every collection starts empty, so each later loop runs zero times when its
                // relationship kind is absent.
                var projectIds = new List<string>();
                var deploymentProcesses = new List<DeploymentProcess>();
                var deltarmentTargets = new List<DeploymentTarget>();
                var variableSets = new List<VariableSet>();
                var scopedDeploymentProcesses = new List<DeploymentProcess>();
                var scopedVariableSets = new List<VariableSet>();
                var scopedReleasesFromDeploymentProcesses = new List<Release>();
                var scopedReleasesFromVariableSets = new List<Release>();
                var scopedLibraryVariableSets = new List<LibraryVariableSet>();
                var scopedDeploymentProcessLookup = new Dictionary<string, DeploymentProcess>();

                foreach (var relationshipGroup in accountUsagesGroups)
                {
                    if (relationshipGroup.Key == RelationshipIdentifier.Variable.ToString())
                    {
                        // The Variable group is assumed to hold only VariableSet documents; Cast
                        // would throw for any other type.
                        variableSets = relationshipGroup.Select(x => x.Document).Cast<VariableSet>().ToList();
                    }

                    if (relationshipGroup.Key == RelationshipIdentifier.DeploymentProcess.ToString())
                    {
                        deploymentProcesses = relationshipGroup.Select(x => x.Document).Cast<DeploymentProcess>().ToList();
                    }

                    if (relationshipGroup.Key == RelationshipIdentifier.Machine.ToString())
                    {
                        deltarmentTargets = relationshipGroup.Select(x => x.Document).Cast<DeploymentTarget>().ToList();
                    }
                }

                if (deploymentProcesses.Any())
                {
                    // Project ids come from every referencing process, frozen or not, so that
                    // releases built from frozen processes can still be named.
                    projectIds.AddRange(deploymentProcesses.Select(x => x.ProjectId).Distinct());
                    // All processes are passed here because releases point at process snapshots by
                    // the process Id.
                    scopedReleasesFromDeploymentProcesses = LoadScopedReleasesFromDeploymentProcesses(deploymentProcesses);

                    // Only non-frozen processes count as current process usage; frozen ones appear
                    // only through the releases found above.
                    scopedDeploymentProcesses = deploymentProcesses.Where(x => !x.IsFrozen).ToList();
                    scopedDeploymentProcessLookup = LoadScopedDeploymentProcesses(scopedDeploymentProcesses);
                }

                if (variableSets.Any())
                {
                    // Frozen variable sets are release snapshots, so only they are used to look up
                    // releases.
                    var frozenVariableSets = variableSets.Where(x => x.IsFrozen).ToList();
                    if (frozenVariableSets.Any())
                        scopedReleasesFromVariableSets = LoadScopedReleasesFromVariableSets(frozenVariableSets);

                    // Non-frozen sets owned by a library variable set; their OwnerIds become the
                    // ids queried in LoadScopedLibraryVariableSets.
                    var libraryVariables = variableSets.Where(x => x.OwnerId.StartsWith(LibraryVariableSetPrefix) && !x.IsFrozen).ToArray();
                    scopedLibraryVariableSets = LoadScopedLibraryVariableSets(libraryVariables);

                    // Non-frozen sets owned by a project; each OwnerId is also that project's id.
                    scopedVariableSets = variableSets.Where(x => x.OwnerId.StartsWith(ProjectPrefix) && !x.IsFrozen).ToList();
                    projectIds.AddRange(scopedVariableSets.Select(x => x.OwnerId).Distinct());
                    // Projects reached only through releases are added too, so their release
                    // entries can be labelled even when no live set references the account.
                    projectIds.AddRange(scopedReleasesFromVariableSets.Select(x => x.ProjectId).Distinct());
                }

                // Holds only projects the user may view; every project lookup below is gated by
                // ContainsKey on this dictionary.
                var scopedProjects = LoadScopedProjects(projectIds.ToArray());
                var scopedMachines = LoadScopedMachines(deltarmentTargets.ToArray());

                foreach (var target in deltarmentTargets)
                {
                    // Targets the user may not view are left out entirely rather than listed as
                    // hidden.
                    if (scopedMachines.ContainsKey(target.Id))
                    {
                        accountUsage.Targets.Add(new TargetUsageEntry
                        {
                            TargetName = target.Name,
                            TargetId = target.Id
                        });
                    }
                }

                foreach (var variableSet in scopedVariableSets)
                {
                    if (scopedProjects.ContainsKey(variableSet.OwnerId))
                    {
                        // The project is matched on its current VariableSetId, not on the
                        // dictionary key, so a set owned by a project that no longer points to it
                        // adds nothing.
                        var proj = scopedProjects.FirstOrDefault(x => x.Value.VariableSetId == variableSet.Id);

                        // At most one entry per project is created, flagged as currently in use.
                        if (proj.Value != null && accountUsage.ProjectVariableSets.FirstOrDefault(x => x.ProjectId == proj.Value.Id) == null)
                        {
                            accountUsage.ProjectVariableSets.Add(new ProjectVariableSetUsage
                            {
                                ProjectId = proj.Value.Id,
                                ProjectName = proj.Value.Name,
                                ProjectSlug = proj.Value.Slug,
                                IsCurrentlyBeingUsedInProject = true
                            });
                        }
                    }
                }

                // Each release found from a frozen variable set is attached to its project's
                // entry. For example, if project P's live set references the account and two
                // releases snapshot it, P gets one entry flagged true that lists both releases.
                foreach (var iv in scopedReleasesFromVariableSets)
                {
                    if (scopedProjects.ContainsKey(iv.ProjectId))
                    {
                        var pr = accountUsage.ProjectVariableSets.FirstOrDefault(x => x.ProjectId == iv.ProjectId);

                        // When the project's live set does not reference the account, a new entry
                        // is created and flagged not currently in use.
                        if (pr == null)
                        {
                            // The ContainsKey check above makes this lookup succeed, because the
                            // dictionary is keyed by project Id.
                            var proj = scopedProjects.FirstOrDefault(x => x.Value.Id == iv.ProjectId).Value;
                            pr = new ProjectVariableSetUsage
                            {
                                ProjectId = proj.Id,
                                ProjectName = proj.Name,
                                ProjectSlug = proj.Slug,
                                IsCurrentlyBeingUsedInProject = false
                            };
                            accountUsage.ProjectVariableSets.Add(pr);
                        }

                        pr.Releases.Add(new ReleaseUsageEntry
                        {
                            ReleaseVersion = iv.Version,
                            ReleaseId = iv.Id
                        });

                    }
                }

                // Every variable set is tried, but only a set whose Id is a loaded library
                // variable set's VariableSetId adds an entry, at most once per library variable
                // set.
                foreach (var relationshipGroup in variableSets)
                {
                    var libraryVariableSet = scopedLibraryVariableSets.FirstOrDefault(x => x.VariableSetId == relationshipGroup.Id);

                    if (libraryVariableSet != null && accountUsage.LibraryVariableSets.FirstOrDefault(x => x.LibraryVariableSetId == libraryVariableSet.Id) == null)
                    {
                        accountUsage.LibraryVariableSets.Add(new LibraryVariableSetUsageEntry
                        {
                            LibraryVariableSetId = libraryVariableSet.Id,
                            LibraryVariableSetName = libraryVariableSet.Name
                        });
                    }
                }

                foreach (var deploymentProcess in scopedDeploymentProcesses)
                {
                    // Requires both project view and process view; only non-frozen processes reach
                    // this loop.
                    if (scopedProjects.ContainsKey(deploymentProcess.ProjectId) && scopedDeploymentProcessLookup.ContainsKey(deploymentProcess.Id))
                    {
                        var proj = scopedProjects.First(p => p.Value.Id == deploymentProcess.ProjectId).Value;
                        var stepUsage = new StepUsage
                        {
                            ProjectId = proj.Id,
                            ProjectName = proj.Name,
                            ProjectSlug = proj.Slug,
                        };
                        // The step list may be empty when no action of the process carries the
                        // account property key.
                        stepUsage.Steps.AddRange(GetStepUsage(deploymentProcess));
                        accountUsage.DeploymentProcesses.Add(stepUsage);
                    }
                }

                // Releases are grouped per project: one ReleaseUsage is created for each project,
                // and every release is appended to it.
                foreach (var release in scopedReleasesFromDeploymentProcesses)
                {
                    if (scopedProjects.ContainsKey(release.ProjectId))
                    {
                        var re = accountUsage.Releases.FirstOrDefault(x => x.ProjectId == release.ProjectId);

                        if (re == null)
                        {
                            re = new ReleaseUsage
                            {
                                ProjectId = release.ProjectId,
                                ProjectName = scopedProjects.First(p => p.Value.Id == release.ProjectId).Value.Name,
                            };
                            accountUsage.Releases.Add(re);
                        }

                        re.Releases.Add(new ReleaseUsageEntry
                        {
                            ReleaseId = release.Id,
                            ReleaseVersion = release.Version
                        });

                    }
                }
            }

            return ResourceResponse.ReturnOctopusJson(this, accountUsage);
        }

        /// <summary>
        /// Loads the account and finds every document that references it, using an all-permissions
        /// transaction so that no reference is hidden before the scoping helpers run.
        /// </summary>
        IEnumerable<ReferencingDocument> LoadAccountUsages(string accountId)
        {
            var resource = transaction.LoadRequired<Account>(accountId);
            return usageFinder.FindReferences(transaction.AsUserWithAllPermissions(), resource);
        }

        Dictionary<string, DeploymentProcess> LoadScopedDeploymentProcesses(List<DeploymentProcess> deploymentProcesses)
        {
            if (!deploymentProcesses.Any())
            {
                return new Dictionary<string, DeploymentProcess>();
            }

            // Keeps processes whose project allows ProcessView and keys the result by process Id
            // for the membership check in ExecuteRegistered.
            return deploymentProcesses
                .Where(dp => singlePartitionPrincipal.IsAuthorizedFor(Permission.ProcessView, dp.ProjectId))
                .ToList()
                .ToDictionary(
                    x => x.Id
                );
        }

        List<Release> LoadScopedReleasesFromDeploymentProcesses(List<DeploymentProcess> deploymentProcesses)
        {
            if (!deploymentProcesses.Any())
            {
                return new List<Release>();
            }

            // Keeps process Ids whose project passes the ReleaseView check with a "tenants-*"
            // scope argument; releases whose ProjectDeploymentProcessSnapshotId is one of these
            // Ids are then returned.
            var snapshotIds = deploymentProcesses.Where(dp => singlePartitionPrincipal.IsAuthorizedFor(Permission.ReleaseView, dp.ProjectId, "tenants-*"))
                .Select(dp => dp.Id)
                .ToArray();

            // An empty id list returns early, so the IN query never runs with no values.
            if (!snapshotIds.Any())
            {
                return new List<Release>();
            }

            return transaction.Query<Release>()
                .Where("ProjectDeploymentProcessSnapshotId", ArraySqlOperand.In, snapshotIds)
                .ToList();
        }

        List<LibraryVariableSet> LoadScopedLibraryVariableSets(VariableSet[] variableSets)
        {
            if (!variableSets.Any())
            {
                return new List<LibraryVariableSet>();
            }

            // Each set's OwnerId is checked for LibraryVariableSetView and collected; these are
            // then matched against LibraryVariableSet.Id.
            var snapshotIds = variableSets.Where(dp => singlePartitionPrincipal.IsAuthorizedFor(Permission.LibraryVariableSetView, dp.OwnerId)).Select(dp => dp.OwnerId).ToArray();
            if (!snapshotIds.Any())
            {
                return new List<LibraryVariableSet>();
            }

            return transaction.Query<LibraryVariableSet>()
                .Where("Id", ArraySqlOperand.In, snapshotIds)
                .ToList();
        }

        List<Release> LoadScopedReleasesFromVariableSets(List<VariableSet> variableSets)
        {
            if (!variableSets.Any())
            {
                return new List<Release>();
            }

            // ReleaseView is checked against the owning project, but the set's own Id is
            // collected, because releases record the snapshot set's Id in
            // ProjectVariableSetSnapshotId.
            var snapshotIds = variableSets.Where(dp => singlePartitionPrincipal.IsAuthorizedFor(Permission.ReleaseView, dp.OwnerId, "tenants-*"))
                .Select(dp => dp.Id)
                .ToArray();

            if (!snapshotIds.Any())
            {
                return new List<Release>();
            }

            return transaction.Query<Release>()
                .Where("ProjectVariableSetSnapshotId", ArraySqlOperand.In, snapshotIds)
                .ToList();
        }

        Dictionary<string, Project> LoadScopedProjects(string[] projectIds)
        {
            if (!projectIds.Any())
            {
                return new Dictionary<string, Project>();
            }

            // ProjectView is checked with "tenants-*" and "projectgroups-*" as extra scope
            // arguments; duplicate ids from the several sources are harmless to the IN filter.
            var accountableProjectIds = projectIds
                .Where(p => singlePartitionPrincipal.IsAuthorizedFor(Permission.ProjectView, p, "tenants-*", "projectgroups-*"))
                .ToArray();

            if (!accountableProjectIds.Any())
            {
                return new Dictionary<string, Project>();
            }

            // The query runs with all permissions because the ids were already filtered by the
            // check above.
            return transaction.AsUserWithAllPermissions()
                .Query<Project>()
                .Where("Id", ArraySqlOperand.In, accountableProjectIds)
                .ToList()
                .ToDictionary(
                    x => x.Id
                );
        }

        Dictionary<string, DeploymentTarget> LoadScopedMachines(DeploymentTarget[] deploymentTargets)
        {
            if (!deploymentTargets.Any())
            {
                return new Dictionary<string, DeploymentTarget>();
            }

            return deploymentTargets
                .Where(t =>
                {
                    // A target with environments and no tenants is visible if MachineView passes
                    // for any of its environments with the "tenants-*" scope.
                    if (t.EnvironmentIds.Any() && !t.TenantIds.Any())
                    {
                        return t.EnvironmentIds.Any(e => singlePartitionPrincipal.IsAuthorizedFor(Permission.MachineView, e, "tenants-*"));
                    }
                    // ReSharper disable once PossibleMultipleEnumeration
                    return t.EnvironmentIds.SelectMany(x => t.TenantIds, (envId, tenantId) => new {envId, tenantId})
                        .Any(x => singlePartitionPrincipal.IsAuthorizedFor(Permission.MachineView, x.envId, x.tenantId));
                }).ToList().ToDictionary(
                    x => x.Id
                );
        }

        /// <summary>
        /// Lists each action of every step whose Properties contain the key
        /// "Octopus.Action.Azure.AccountId"; only the key's presence is tested, not its value.
        /// </summary>
        static IEnumerable<StepUsageEntry> GetStepUsage(DeploymentProcess deploymentProcess)
        {
            var steps = new List<StepUsageEntry>();
            foreach (var step in deploymentProcess.Steps)
            {
                foreach (var action in step.Actions)
                {
                    if (action.Properties.ContainsKey("Octopus.Action.Azure.AccountId"))
                    {
                        steps.Add(new StepUsageEntry
                        {
                            StepId = action.Id,
                            StepName = action.Name
                        });
                    }
                }
            }
            return steps;
        }
    }
}
