/*
 * Selects, from one relational transaction, only the server data that belongs to a chosen set of
 * projects and, optionally, a range of their release versions, and hands each category to the
 * exporter through the IExportDataSource getters. The constructor loads every project and resolves
 * the requested names into projectIds and the version text into releaseIds. It then sets up lazy
 * arrays that depend on one another: projects lead to deployment steps, and those steps supply
 * template, feed and role references. Lifecycles lead to environments, which with tenants bound
 * machines and accounts. Categories not tied to projects come back empty or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Versioning.Semver;
using Octopus.Core.Resources.Triggers;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.CoreUtilities.Extensions;
using Deployment = Octopus.Core.Model.Projects.Deployment;
using License = Octopus.Core.Model.Installation.License;
using SmtpConfiguration = Octopus.Core.Model.Smtp.SmtpConfiguration;
using PropertyValue = Octopus.Variables.PropertyValue;

namespace Octopus.Migrator.ExportProcess
{
    /// <summary>
    /// Each getter returns data limited to the selected projects, and several of them trim the ids
    /// held on the returned objects so that the objects reference only exported records.
    /// </summary>
    public class PartialExportDataSource : IExportDataSource
    {
        /// <summary>
        /// Every query and load in this class runs through this one transaction, including those
        /// made later when a lazy value or a returned sequence is first read.
        /// </summary>
        private readonly IRelationalTransaction transaction;

        /// <summary>
        /// Supplies the project names, the release version text and the Ignore* switches that turn
        /// off whole categories.
        /// </summary>
        private readonly PartialExporterConfiguration configuration;
        /// <summary>
        /// Each lazy runs its query on first read, and later reads reuse the array, so repeated
        /// getter calls do not hit the database again.
        /// </summary>
        private readonly Lazy<Project[]> projects;
        private readonly Lazy<DeploymentStep[]> deploymentProcessSteps;
        private readonly Lazy<Lifecycle[]> lifecycles;
        private readonly Lazy<Machine[]> machines;
        private readonly Lazy<DeploymentEnvironment[]> environments;
        private readonly Lazy<Release[]> releases;
        private readonly Lazy<Tenant[]> tenants;

        /// <summary>
        /// Filled by ValidateProjects; when no project names are given it stays empty, so every
        /// query filtered by it matches nothing.
        /// </summary>
        private List<string> projectIds = new List<string>();
        /// <summary>
        /// Filled by ValidateRelease; it is non-empty exactly when a release version was given,
        /// because an empty match throws.
        /// </summary>
        private List<string> releaseIds = new List<string>();

        public PartialExportDataSource(IRelationalTransaction transaction, PartialExporterConfiguration configuration)
        {
            this.transaction = transaction;
            this.configuration = configuration;

            // All projects are read once and shared by validation and the projects lazy, so
            // projects are never queried again.
            var allProjects = transaction.Query<Project>().ToList();

            // ValidateProjects must run first, because ValidateRelease filters releases by the
            // projectIds that it sets.
            ValidateProjects(configuration.ProjectNames, allProjects);
            ValidateRelease(configuration.ReleaseVersion, allProjects);

            projects = new Lazy<Project[]>(() => allProjects.Where(p => projectIds.Contains(p.Id)).ToArray());
            // Flattens the steps of every deployment process owned by the selected projects; the
            // steps for templates, feeds and roles all come from here.
            deploymentProcessSteps =
                new Lazy<DeploymentStep[]>(() =>
                {
                    var deploymentProcessIds = projects.Value.Select(p => p.DeploymentProcessId);
                    return transaction.Query<DeploymentProcess>()
                        .Where("[Id] IN @deploymentProcessIds")
                        .Parameter("deploymentProcessIds", deploymentProcessIds)
                        .ToList()
                        .SelectMany(dp => dp.Steps)
                        .ToArray();
                });

            // These lazies read one another: environments reads lifecycles, and machines reads
            // steps, environments and tenants, so the first read cascades through them.
            lifecycles = new Lazy<Lifecycle[]>(LazyLifecycles);
            machines = new Lazy<Machine[]>(LazyMachines);
            environments = new Lazy<DeploymentEnvironment[]>(LazyEnvironments);
            releases = new Lazy<Release[]>(LazyReleases);
            tenants = new Lazy<Tenant[]>(LazyTenants);
        }

        /// <summary>
        /// Walks every action of every step and returns the value of the named property, skipping
        /// actions that lack it. With unique false, duplicates and action order are kept, so two
        /// calls for different properties can be lined up by position.
        /// </summary>
        private string[] GetPropertyValuesFromAllActions(string property, bool unique = true)
        {
            var values = deploymentProcessSteps.Value
                .SelectMany(step => step.Actions
                    .Select(action =>
                    {
                        PropertyValue actionTemplateId;
                        if (!action.Properties.TryGetValue(property, out actionTemplateId))
                            return null;

                        return actionTemplateId.Value;
                    }))
                .WhereNotNull();

            if (!unique)
                return values.ToArray();

            return values.Distinct().ToArray();
        }

        /// <summary>
        /// Streams every row of type T with no project filter.
        /// </summary>
        private IEnumerable<T> Get<T>() where T : class, IId<object>
        {
            return transaction.Query<T>().Stream();
        }

        /// <summary>
        /// True only when a release version was requested, since ValidateRelease either fills
        /// releaseIds or throws.
        /// </summary>
        private bool ShouldReturnReleases => releaseIds.Any();

        /// <summary>
        /// Matches names case-insensitively. If the number of matched projects differs from the
        /// number of names given, the names with no match are listed in a
        /// ControlledFailureException; otherwise their ids become projectIds.
        /// </summary>
        void ValidateProjects(IReadOnlyCollection<string> projectNames, IReadOnlyCollection<Project> allProjects)
        {
            if (!projectNames.Any())
                return;

            var validProjects = allProjects
                                    .Where(p => projectNames.Contains(p.Name, StringComparer.InvariantCultureIgnoreCase))
                                    .ToList();

            if (validProjects.Count != projectNames.Count)
            {
                var missingProjects = projectNames
                    .Where(projectName => !validProjects.Select(p => p.Name).Contains(projectName, StringComparer.InvariantCultureIgnoreCase))
                    .ToArray();
                throw new ControlledFailureException($"Could not find '{string.Join(", ", missingProjects)}'");
            }
            projectIds = validProjects.Select(p => p.Id).ToList();
        }

        /// <summary>
        /// Accepts three forms: "1.0.0-&gt;1.0.3", "1.0.0-1.0.3" or a single version. A separator
        /// at position 0 is not treated as a range.
        /// </summary>
        void ValidateRelease(string releaseVersion, IReadOnlyCollection<Project> allProjects)
        {
            if (string.IsNullOrEmpty(releaseVersion))
                return;

            SemanticVersion minVersionToExport;
            SemanticVersion maxVersionToExport;

            if (releaseVersion.IndexOf("->", StringComparison.Ordinal) > 0)
            {
                var minAndMaxVersions = releaseVersion.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);

                // More than two parts, as in "1.0.0->1.0.1->1.0.2", stops the export.
                if (minAndMaxVersions.Count() > 2)
                {
                    throw new ControlledFailureException(
                        "Incorrect format for exporting multiple releases, please specify the release versions as --releaseVersion=1.0.0-1.0.3");
                }

                minVersionToExport = SemanticVersion.Parse(minAndMaxVersions[0]);
                maxVersionToExport = SemanticVersion.Parse(minAndMaxVersions[1]);
            }
            else if (releaseVersion.IndexOf("-", StringComparison.Ordinal) > 0)
            {
                var minAndMaxVersions = releaseVersion.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                if (minAndMaxVersions.Count() > 2)
                {
                    throw new ControlledFailureException(
                        "Incorrect format for exporting multiple releases, please specify the release versions as --releaseVersion=1.0.0-1.0.3");
                }

                minVersionToExport = SemanticVersion.Parse(minAndMaxVersions[0]);
                // When the text after the hyphen fails to parse as a version, the whole string is
                // parsed as one version, so a single pre-release version can still be requested.
                if (!SemanticVersion.TryParse(minAndMaxVersions[1], out maxVersionToExport))
                {
                    // Not a valid max version, so treat the whole value as a single version
                    minVersionToExport = SemanticVersion.Parse(releaseVersion);
                    maxVersionToExport = minVersionToExport;
                }
            }
            else
            {
                minVersionToExport = SemanticVersion.Parse(releaseVersion);
                maxVersionToExport = minVersionToExport;
            }

            var project = allProjects.FirstOrDefault();
            // Releases of the selected projects are filtered in memory because the range check
            // compares parsed semantic versions, not strings. Both ends are inclusive, so
            // "1.0.0->1.0.3" keeps 1.0.0, 1.0.2 and 1.0.3 and drops 1.0.4.
            var matchingReleases = transaction.Query<Release>().Where("[ProjectId] IN @projectIds")
                .Parameter("projectIds", projectIds)
                .ToList()
                .Where(release =>
                {
                    var version = SemanticVersion.Parse(release.Version);
                    // Include the max version in the search.
                    return minVersionToExport <= version && version <= maxVersionToExport;
                })
                .Select(release => release.Id.Value);

            releaseIds = matchingReleases.ToList();

            // An empty match aborts the whole export instead of producing one with no releases.
            if (!releaseIds.Any())
            {
                throw new ControlledFailureException($"Unable to find any releases for project {project} matching {releaseVersion}");
            }
        }
        
        /// <summary>
        /// Builds each exported lifecycle's phases against the static environments, gathers the
        /// automatic and optional targets of every phase, maps those ids to environment records and
        /// removes repeats.
        /// </summary>
        DeploymentEnvironment[] LazyEnvironments()
        {
            var allEnvironments = transaction.Query<DeploymentEnvironment>().ToList();

            return lifecycles
                .Value
                .SelectMany(life => life.BuildPhaseView(allEnvironments.OfType<StaticDeploymentEnvironment>().ToList()))
                .SelectMany(phase => phase.AutomaticDeploymentTargets.Concat(phase.OptionalDeploymentTargets))
                .Select(envId => allEnvironments.First(env => env.Id.Equals(envId)))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Takes the lifecycles used by the selected projects themselves and those used by any of
        /// their channels.
        /// </summary>
        Lifecycle[] LazyLifecycles()
        {
            return transaction.Query<Lifecycle>()
                .Where("[Id] IN (SELECT [LifecycleId] FROM [Project] WHERE [Id] IN @projectIds) OR [Id] IN (SELECT [LifecycleId] FROM [Channel] WHERE [ProjectId] IN @projectIds)")
                .Parameter("projectIds", projectIds)
                .Stream()
                .ToArray();
        }

        /// <summary>
        /// Collects target roles from each step's comma-separated TargetRoles property, so "web,
        /// db" gives "web" and "db". Keeps targets that apply to those roles and sit in at least
        /// one exported environment.
        /// </summary>
        Machine[] LazyMachines()
        {
            if (configuration.IgnoreMachines)
                return new Machine[0];

            var roles = new ReferenceCollection(
                deploymentProcessSteps.Value
                    .SelectMany(step =>
                    {
                        PropertyValue rolesProperty;
                        if (!step.Properties.TryGetValue("Octopus.Action.TargetRoles", out rolesProperty))
                            return new string[0];

                        return rolesProperty.Value.Split(',').Select(role => role.Trim());
                    })
                    .WhereNotNull()
                );

            return transaction.Query<DeploymentTarget>()
                .Stream()
                .Where(machine => machine.AppliesToRoles(roles) &&
                                  environments.Value.Any(env => machine.EnvironmentIds.Any(e => e.Value == env.Id))
                )
                .Select(machine =>
                {
                    // Mutates the loaded machine so that it lists only exported environments and
                    // tenants; with IgnoreTenants set, the tenants array is empty and every tenant
                    // id is removed.
                    machine.EnvironmentIds.RemoveWhere(e =>
                        !environments.Value.Any(environment => environment.Id.Equals(e.Value)));

                    machine.TenantIds.RemoveWhere(t =>
                        !tenants.Value.Any(tenant => tenant.Id.Equals(t.Value)));

                    return machine;
                })
                .ToArray();
        }

        /// <summary>
        /// Loads releases by the ids that ValidateRelease found; with no version given, none are
        /// loaded.
        /// </summary>
        Release[] LazyReleases()
        {
            if (!releaseIds.Any())
                return new Release[0];

            return transaction.Load<Release>(releaseIds).ToArray();
        }

        /// <summary>
        /// Keeps tenants connected to at least one selected project, then cuts each tenant's
        /// project-environment map down to those projects before it is exported.
        /// </summary>
        Tenant[] LazyTenants()
        {
            if (configuration.IgnoreTenants)
                return new Tenant[0];

            return transaction.Query<Tenant>().ToList()
                .Where(t => t.GetConnectedProjectIds().Select(p => p.Value).Intersect(projectIds).Any())
                .Select(tenant =>
                {
                    // The model's project ids are the keys of its project environments.
                    var projectEnvironmentKeys = tenant.GetProjectEnvironments()
                                .Where(kvp => projectIds.Contains(kvp.Key.Value))
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    tenant.ChangeProjectEnvironments(projectEnvironmentKeys);

                    return tenant;
                })
                .ToArray();
        }

        /// <summary>
        /// Keeps accounts that are unrestricted, meaning they have no environment ids, or that are
        /// scoped to an exported environment, then trims their environment list to the exported
        /// ones. The Select is deferred, so that trimming happens when the caller enumerates.
        /// </summary>
        public IEnumerable<Account> GetAccounts()
        {
            return transaction.Query<SpaceAccount>().ToList()
                .Where(account => !account.EnvironmentIds.Any() ||
                                  environments.Value.Any(env => account.EnvironmentIds.Any(e => e.Value == env.Id)))
                .Select(account =>
                {
                    account.ChangeEnvironmentIds(account.EnvironmentIds.Where(e =>
                        environments.Value.Any(environment => environment.Id.Equals(e.Value))).ToList());

                    return account;
                });
        }

        /// <summary>
        /// Returns only templates referenced by id from some deployment action, each id asked for
        /// once.
        /// </summary>
        public IEnumerable<ActionTemplate> GetActionTemplates()
        {
            var explicitActionTemplateIds = GetPropertyValuesFromAllActions("Octopus.Action.Template.Id");

            return transaction.Query<ActionTemplate>()
                .Where("[Id] IN @explicitActionTemplates")
                .Parameter("explicitActionTemplates", explicitActionTemplateIds)
                .Stream();
        }

        /// <summary>
        /// Pairs template ids with versions by position, which works only when every action has
        /// both properties or neither; a count mismatch stops the export.
        /// </summary>
        public IEnumerable<ActionTemplateVersion> GetActionTemplateVersions()
        {
            var actionTemplateIdsInUse = GetPropertyValuesFromAllActions("Octopus.Action.Template.Id", false);
            var actionTemplateVersionsInUse = GetPropertyValuesFromAllActions("Octopus.Action.Template.Version", false);

            if (actionTemplateIdsInUse.Length != actionTemplateVersionsInUse.Length)
                throw new ControlledFailureException("Not all deployment actions have both Action Template Id and Version specified");

            // a quick way to return them all as an array of (id, version) pairs for aggregation
            var fullTemplatesInUse = Enumerable.Range(0, actionTemplateIdsInUse.Length)
                                               .Select(index => new
                                                               {
                                                                   Id = actionTemplateIdsInUse[index],
                                                                   Version = actionTemplateVersionsInUse[index]
                                                               });
            // Groups versions per template. For example, ids [A, A, B] with versions [1, 2, 1]
            // give A: {1, 2} and B: {1}, and each group is fetched with its own query when the
            // result is enumerated.
            return fullTemplatesInUse
                    .GroupBy(a => a.Id, a => a.Version)
                    .ToArray()
                    .Select(group => transaction.Query<ActionTemplateVersion>()
                                                .Where("LatestActionTemplateId", SqlOperand.Equal, group.Key)
                                                .Where("Version", SqlOperand.In, group.Distinct().ToArray())
                                                .Stream().ToArray())
                    .SelectMany(versions => versions);
        }

        /// <summary>
        /// Api keys, certificate configuration, events, licence, SMTP settings, subscriptions,
        /// teams, user roles and users are not part of a partial export and return empty results or
        /// null.
        /// </summary>
        public IEnumerable<ApiKey> GetApiKeys()
        {
            return new ApiKey[0];
        }

        public IEnumerable<CertificateConfiguration> GetCertificateConfiguration()
        {
            return new CertificateConfiguration[0];
        }

        /// <summary>
        /// Unlike most categories, certificates are not narrowed to the selected projects: either
        /// all are returned or, when ignored, none.
        /// </summary>
        public IEnumerable<Certificate> GetCertificates()
        {
            return configuration.IgnoreCertificates ?
                new Certificate[0] :
                Get<Certificate>();
        }

        /// <summary>
        /// Takes the action templates referenced by the steps, reads the community template id of
        /// each one, and fetches those community templates.
        /// </summary>
        public IEnumerable<CommunityActionTemplate> GetCommunityActionTemplates()
        {
            var explicitActionTemplateIds = GetPropertyValuesFromAllActions("Octopus.Action.Template.Id");

            var communityActionTemplateIds = transaction.Query<ActionTemplate>()
                .Where("[Id] IN @explicitActionTemplateIds")
                .Parameter("explicitActionTemplateIds", explicitActionTemplateIds)
                .Stream()
                .Select(x => x.CommunityActionTemplateId);

            return transaction.Query<CommunityActionTemplate>()
                .Where("[Id] IN @explicitCommunityActionTemplateIds")
                .Parameter("explicitCommunityActionTemplateIds", communityActionTemplateIds)
                .Stream();
        }

        /// <summary>
        /// Deployments are returned only for matched releases and only when they are not ignored.
        /// </summary>
        public virtual IEnumerable<Deployment> GetDeployments()
        {
            if (!ShouldReturnReleases || configuration.IgnoreDeployments)
                return new Deployment[0];

            return transaction.Query<Deployment>()
                .Where("[ReleaseId] IN @releaseId")
                .Parameter("releaseId", releaseIds)
                .Stream();
        }

        /// <summary>
        /// Returns the cached environment array, which lifecycles produced.
        /// </summary>
        public IEnumerable<DeploymentEnvironment> GetEnvironments()
        {
            return environments.Value;
        }

        public IEnumerable<Event> GetEvents()
        {
            return new Event[0];
        }

        /// <summary>
        /// Only feed id values that start with "feeds-" are looked up; actions whose FeedId has any
        /// other value add no feed.
        /// </summary>
        public IEnumerable<Core.Model.Feeds.Feed> GetFeeds()
        {
            var feedIds = deploymentProcessSteps.Value
                .SelectMany(step => step.Actions
                                        .Select(action =>
                                        {
                                            PropertyValue actionTemplateId;

                                            if (action.Properties.TryGetValue("Octopus.Action.Package.FeedId", out actionTemplateId) &&
                                                actionTemplateId.Value.StartsWith("feeds-", StringComparison.OrdinalIgnoreCase))
                                            {
                                                return actionTemplateId.Value;
                                            }

                                            return null;
                                        }))
                .WhereNotNull()
                .Distinct();

            return transaction.Query<Core.Model.Feeds.Feed>()
                .Where("[Id] IN @feedIds")
                .Parameter("feedIds", feedIds)
                .Stream();
        }

        /// <summary>
        /// Returns the library variable sets that any selected project includes.
        /// </summary>
        public IEnumerable<LibraryVariableSet> GetLibraryVariableSets()
        {
            return transaction.Query<LibraryVariableSet>()
                .Where("[Id] IN @libraryVariableSetIds")
                .Parameter("libraryVariableSetIds", projects.Value.SelectMany(p => p.IncludedLibraryVariableSetIds))
                .Stream();
        }

        public License GetLicense()
        {
            return null;
        }

        public IEnumerable<Lifecycle> GetLifeCycles()
        {
            return lifecycles.Value;
        }

        /// <summary>
        /// Uses the policies of the exported machines only, so when IgnoreMachines is set no policy
        /// is returned.
        /// </summary>
        public IEnumerable<MachinePolicy> GetMachinePolicies()
        {
            var machinePolicyIdsToExport = machines.Value.Select(machine => machine.MachinePolicyId);

            return transaction.Query<MachinePolicy>()
                .Where("[Id] IN @machinePolicyIds")
                .Parameter("machinePolicyIds", machinePolicyIdsToExport)
                .Stream();
        }

        public IEnumerable<Machine> GetMachines()
        {
            return machines.Value;
        }

        /// <summary>
        /// Returns only the groups that contain a selected project.
        /// </summary>
        public IEnumerable<ProjectGroup> GetProjectGroups()
        {
            var projectGroupIdsToExport = projects.Value.Select(p => p.ProjectGroupId);

            return transaction.Query<ProjectGroup>()
                .Where("[Id] IN @projectGroupIds")
                .Parameter("projectGroupIds", projectGroupIdsToExport)
                .Stream();
        }

        public IEnumerable<Project> GetProjects()
        {
            return projects.Value;
        }

        public IEnumerable<Release> GetReleases()
        {
            return releases.Value;
        }

        /// <summary>
        /// Returns nothing unless a release range was matched. The deployment ids of the matched
        /// releases are gathered first, and then only "Deploy" tasks of the selected projects whose
        /// DeploymentId argument is one of those ids are kept.
        /// </summary>
        public IEnumerable<ServerTask> GetServerTasks()
        {
            if (!ShouldReturnReleases)
                return new ServerTask[0];

            var deploymentIds = transaction.Query<Deployment>()
                .Where("[ReleaseId] IN @releaseIds")
                .Parameter("releaseIds", releaseIds)
                .Stream()
                .Select(r => r.Id.Value)
                .ToList();

            return transaction.Query<ServerTask>()
                .Where("[ProjectId] IN @projectIds")
                .Parameter("projectIds", projectIds)
                .Stream()
                .Where(task =>
                {
                    if (!task.Name.Equals("Deploy"))
                        return false;

                    JToken deploymentIdToken;
                    // Tasks without a DeploymentId argument are skipped rather than failing.
                    if (!task.Arguments.TryGetValue(BuiltInTasks.Deploy.Arguments.DeploymentId, out deploymentIdToken))
                        return false;

                    var deploymentId = deploymentIdToken.Value<string>();
                    return deploymentIds.Contains(deploymentId);
                });
        }

        public SmtpConfiguration GetSmtpConfiguration()
        {
            return null;
        }

        public IEnumerable<Subscription> GetSubscriptions()
        {
            return new Subscription[0];
        }

        public IEnumerable<Team> GetTeams()
        {
            return new Team[0];
        }

        public IEnumerable<Tenant> GetTenants()
        {
            return tenants.Value;
        }

        /// <summary>
        /// Returns the given tenant's variables whose owner is a selected project or a library
        /// variable set that one of those projects includes.
        /// </summary>
        public IEnumerable<TenantVariable> GetTenantVariables(string tenantId)
        {
            return transaction.Query<TenantVariable>()
                .Where("[TenantId] = @tenantId")
                .Parameter("tenantId", tenantId)
                .Stream()
                .Where(tv => projectIds.Contains(tv.OwnerId) ||
                    projects.Value.SelectMany(p => p.IncludedLibraryVariableSetIds).Contains(tv.OwnerId));
        }

        public IEnumerable<UserRole> GetUserRoles()
        {
            return new UserRole[0];
        }

        public IEnumerable<Core.Model.Users.User> GetUsers()
        {
            return new Core.Model.Users.User[0];
        }
    }
}
