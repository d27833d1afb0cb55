/*
 * Picks default package versions and git references for a runbook run started by a scheduled
 * trigger. GetDefaultPackages goes through the enabled package actions of the runbook process.
 * Each package reference takes the version pinned on the action when the toggle allows it.
 * Otherwise a snapshot package reference resolver, built once as the system user, works out the
 * package ID and feed, and the feed is asked for its newest non-prerelease version.
 * GetDefaultGitReferences yields the default branch of each git dependency on enabled actions,
 * independent of the package path.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Git;
using Serilog;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Variables;
using Octopus.FeatureToggles;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    public class RunbookDependencySelector : IRunbookDependencySelector
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        readonly IPackageFeedFactory packageFeedFactory;
        readonly PackageVersionOnActionFeatureToggle packageVersionOnActionFeatureToggle;
        readonly ILogger logger;
        IOctopusPrincipalLoader octopusPrincipalLoader;
        IOctopusQueryExecutor queryExecutor;
        readonly SpecialVariableCollector specialVariableCollector;
        readonly TagTesterFactory tagTesterFactory;
        readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public RunbookDependencySelector(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IPackageFeedFactory packageFeedFactory,
            PackageVersionOnActionFeatureToggle packageVersionOnActionFeatureToggle,
            ILogger logger,
            IOctopusPrincipalLoader octopusPrincipalLoader,
            IOctopusQueryExecutor queryExecutor,
            SpecialVariableCollector specialVariableCollector,
            TagTesterFactory tagTesterFactory,
            IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader
        )
        {
            this.projectDocumentStore = projectDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            this.packageFeedFactory = packageFeedFactory;
            this.packageVersionOnActionFeatureToggle = packageVersionOnActionFeatureToggle;
            this.logger = logger;
            this.octopusPrincipalLoader = octopusPrincipalLoader;
            this.queryExecutor = queryExecutor;
            this.specialVariableCollector = specialVariableCollector;
            this.tagTesterFactory = tagTesterFactory;
            this.projectVariablesStore = projectVariablesStore;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        /// <summary>
        /// Returns one SelectedPackage per distinct package reference name within each action,
        /// keyed by action name and reference name. Any unresolved feed, missing feed or empty feed
        /// result throws a DomainException, and no partial list is returned.
        /// </summary>
        public async Task<IEnumerable<SelectedPackage>> GetDefaultPackages(ProjectReference projectReference, Runbook runbook, RunbookProcess process, CancellationToken cancellationToken)
        {
            var packageActions = process.GetEnabledPackageActions();

            // An empty process returns early, so feeds are not queried and no principal is loaded.
            if (packageActions.None())
            {
                return Enumerable.Empty<SelectedPackage>();
            }

            var selectedPackages = new List<SelectedPackage>();
            // All feeds are read once, with every permission, and then matched in memory for each
            // package, so a per-user permission check does not apply here.
            var feeds = feedDocumentStore.AsUserWithAllPermissions().Query().ToList();
            // A single resolver is shared by all actions and package references in this call.
            var packageReferenceResolver = await CreatePackageReferenceResolver(projectReference, runbook, process, cancellationToken);

            // For each package dependency, use the version defined on the action, or the latest available from the feed.
            foreach (var deploymentAction in packageActions)
            {
                // The Where is lazy, so each reference is checked against the list as it grows.
                // For example, if action "Deploy" has two references both named "web", the first
                // is added and the second is skipped because a match for "Deploy" already exists.
                foreach (var packageReference in deploymentAction.Packages
                             .Where(pkg => selectedPackages.None(selectedPackage => selectedPackage.ActionName == deploymentAction.Name && pkg.NameMatches(selectedPackage.PackageReferenceName))))
                {
                    // If the action specifies a version, we already have a specific version of the package -
                    // don't attempt to resolve it again.
                    if (await packageVersionOnActionFeatureToggle.IsEnabled(cancellationToken) &&
                        packageReference.Version != null)
                    {
                        // A pinned version is used exactly as written on the action and is not
                        // checked against the feed.
                        selectedPackages.Add(new SelectedPackage(deploymentAction.Name, packageReference.Name, packageReference.Version));
                        continue;
                    }

                    // The package ID and feed can hold variable expressions, and the resolver
                    // evaluates them against the project's variables.
                    var packageId = await packageReferenceResolver.ResolvePackageId(deploymentAction, packageReference, cancellationToken);
                    var feedIdOrName = await packageReferenceResolver.ResolveFeedId(deploymentAction, packageReference, cancellationToken);
                    // Throws if the feed reference is unresolved or matches no loaded feed.
                    var feed = GetFeedByNameOrId(feeds, feedIdOrName, deploymentAction.Name);

                    // Use the latest available version of the package from the feed.
                    var version = await GetLatestVersionFromFeed(feed.Id.ToFeedId(), packageId, cancellationToken);
                    selectedPackages.Add(new SelectedPackage(deploymentAction.Name, packageReference.Name, version.ToString()!));
                }
            }

            return selectedPackages;
        }

        static Feed GetFeedByNameOrId(IEnumerable<Feed> availableFeeds, FeedIdOrName feedIdOrName, string actionName)
        {
            // A value that still contains "#{" means variable substitution left the expression
            // unresolved. It is reported as a feed variable problem instead of a missing feed.
            if (feedIdOrName.Value.Contains("#{"))
            {
                throw new DomainException($"The feed '{feedIdOrName}' referenced by the step '{actionName}' in this project could not be resolved. Please review your feed variable.");
            }

            // The first feed that IsMatch accepts wins, whether the value is an ID or a name, in
            // the order the query returned them.
            var feed = availableFeeds.FirstOrDefault(f => f.IsMatch(feedIdOrName));
            if (feed == null)
            {
                throw new DomainException($"The feed '{feedIdOrName}' referenced by the step '{actionName}' in this project no longer exists.");
            }

            return feed;
        }

        async Task<string> GetLatestVersionFromFeed(FeedId feedId, string packageId, CancellationToken cancellationToken)
        {
            // The feed document is loaded again by ID so that the package feed factory can build a
            // client for it.
            var feed = await feedDocumentStore.GetAsync(feedId.Value, cancellationToken);
            var packageFeed = packageFeedFactory.CreatePackageFeed(feed);

            var options = new PackageVersionSearchOptions
            {
                AllowPreReleases = false,
            };

            // Prereleases are excluded. The first item in the returned list is taken as the latest
            // version, so this relies on the feed's own ordering.
            var versions = await packageFeed.ListVersions(packageId, logger, options, cancellationToken, 0, 1, false);
            var latestVersion = versions.Item1.FirstOrDefault();

            // Covers both an empty version list and an entry with no version.
            if (latestVersion?.Version?.ToString() == null)
            {
                throw new DomainException("Failed to find latest version for package " + packageId);
            }

            return latestVersion.Version.ToString();
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates the result, and it
        /// enumerates the process again each time.
        /// </summary>
        public IEnumerable<SelectedGitResource> GetDefaultGitReferences(RunbookProcess process)
        {
            var dependenciesWithExternalGitRepositoryDependency = process.GetEnabledActionsWithExternalGitRepositoryDependency();

            foreach (var deploymentAction in dependenciesWithExternalGitRepositoryDependency)
            {
                foreach (var gitDependency in deploymentAction.GitDependencies)
                {
                    // Use the default branch of each git dependency.
                    var selectedGitResource = new SelectedGitResource(deploymentAction.Name, new GitReferenceResource { GitRef = gitDependency.DefaultBranch.ToGitBranch().ToCanonicalName() });
                    // The dependency name is recorded so that each selected ref can be matched
                    // back to the git dependency it came from.
                    selectedGitResource.GitResourceReferenceName = gitDependency.Name;
                    yield return selectedGitResource;
                }
            }
        }

        async Task<RunbookSnapshotPackageReferenceResolver> CreatePackageReferenceResolver(
            ProjectReference projectReference,
            Runbook runbook,
            RunbookProcess process,
            CancellationToken cancellationToken)
        {
            var variableLoader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
            // There is no triggering user, so resolution runs as the system user with an
            // authentication source that names the scheduled trigger processing.
            var userPrinciple = await octopusPrincipalLoader.GetPrincipalForUser(User.SystemUser, AuthenticationSourceDescriptor.None("Processing scheduled Runbook triggers"), cancellationToken);
            // The resolver gets the variable loader, principal, project, runbook and process it
            // needs to evaluate package and feed references for this runbook.
            var packageReferenceResolver = new RunbookSnapshotPackageReferenceResolver(variableLoader, userPrinciple, projectReference, runbook, process, tagTesterFactory, queryExecutor, null);
            return packageReferenceResolver;
        }
    }
}
