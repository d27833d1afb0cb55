/*
 * Chooses the default package versions and Git references a runbook run starts from.
 * GetDefaultPackages goes through each enabled package action. A version fixed in the step is used
 * as it stands. Otherwise the package id and feed are resolved through a snapshot resolver that
 * runs as the system user, and the feed is asked for its newest stable version.
 * GetDefaultGitReferences turns each Git dependency's default branch into a selection. The class
 * holds only injected services, so calls share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using PackageReference = CalvaDor.Extensibility.HostServices.Model.PackageReference;
using ILogger = Serilog.ILogger;
using Octopus.Core.Model.Exceptions;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Runbooks
{
    public class RunbookDependencySelector : IRunbookDependencySelector
    {
        /// <summary>
        /// Used in two ways: a query that loads every feed so references can be matched in memory,
        /// and a lookup by id when a feed's versions are listed.
        /// </summary>
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        readonly IPackageFeedFactory packageFeedFactory;
        readonly ILogger logger;
        IOctopusPrincipalLoader octopusPrincipalLoader;
        IOctopusQueryExecutor queryExecutor;
        readonly SpecialVariableCollector specialVariableCollector;
        readonly TagTesterFactory tagTesterFactory;
        readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        /// <summary>
        /// Most of these services are not used directly. They are passed on to build the variable
        /// loader and the package reference resolver.
        /// </summary>
        public RunbookDependencySelector(IReadOnlyDocumentStore<Feed, string> feedDocumentStore, IPackageFeedFactory packageFeedFactory, ILogger logger, IOctopusPrincipalLoader octopusPrincipalLoader, IOctopusQueryExecutor queryExecutor, SpecialVariableCollector specialVariableCollector, TagTesterFactory tagTesterFactory, IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore, IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore, IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.feedDocumentStore = feedDocumentStore;
            this.packageFeedFactory = packageFeedFactory;
            this.logger = logger;
            this.octopusPrincipalLoader = octopusPrincipalLoader;
            this.queryExecutor = queryExecutor;
            this.specialVariableCollector = specialVariableCollector;
            this.tagTesterFactory = tagTesterFactory;
            this.projectVariablesStore = projectVariablesStore;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        // This will attempt to take the latest version from the feed, unless the package version has been
        // set in the process.
        // It will return with *all* references relating to a package, so even if not chosen it will need to be filtered out before going into a runbook run.
        public async Task<IEnumerable<SelectedPackage>> GetDefaultPackages(ProjectReference projectReference, Runbook runbook,
            RunbookProcess process, CancellationToken cancellationToken)
        {
            // Returning early here avoids loading feeds and the system principal when the process
            // has no enabled package actions.
            var packageActions = process.GetEnabledPackageActions();
            if (!packageActions.Any()) return Enumerable.Empty<SelectedPackage>();

            var selectedPackages = new List<SelectedPackage>();
            // The feed list is built once, so matching each package reference only scans memory.
            var feeds = feedDocumentStore.AsUserWithAllPermissions().Query().ToList();
            var packageReferenceResolver = await CreatePackageReferenceResolver(projectReference, runbook, process, cancellationToken);

            foreach (var deploymentAction in packageActions)
            {
                // Where is lazy and reads selectedPackages as it grows. A reference is skipped
                // once any entry with the same action name and a NameMatches name is present, even
                // one added earlier in this same action.
                var packages = deploymentAction.Packages.Where(pkg => selectedPackages
                    .None(selectedPackage => selectedPackage.ActionName == deploymentAction.Name &&
                                             pkg.NameMatches(selectedPackage.PackageReferenceName)));

                foreach (var packageReference in packages)
                {
                    // A version pinned in the step wins and needs no feed call.
                    if (packageReference.Version != null)
                    {
                        // If the Version is defined in the step then use that.
                        selectedPackages.Add(new SelectedPackage(deploymentAction.Name, packageReference.Name, packageReference.Version));
                    }
                    else
                    {
                        // Package id and feed are resolved through the snapshot resolver, which is
                        // built with the project's variables, rather than read straight from the
                        // reference.
                        var packageId = await packageReferenceResolver.ResolvePackageId(deploymentAction, packageReference, cancellationToken);
                        var feedId = await packageReferenceResolver.ResolveFeedId(deploymentAction, packageReference, cancellationToken);
                        // Throws a DomainException if the feed still holds variable syntax or
                        // matches no known feed. One bad reference therefore fails the whole call.
                        var feed = GetFeedByNameOrId(feeds, feedId, deploymentAction.Name);

                        // GetLatestVersionFromFeed already returns a string, so the ToString that
                        // follows changes nothing.
                        var latestVersion = await GetLatestVersionFromFeed(feed.Id.ToFeedId(), packageId, cancellationToken);

                        selectedPackages.Add(new SelectedPackage(deploymentAction.Name, packageReference.Name, latestVersion.ToString()));
                    }
                }
            }

            return selectedPackages;
        }

        static Feed GetFeedByNameOrId(IEnumerable<Feed> availableFeeds, FeedIdOrName feedIdOrName, string actionName)
        {
            // A value still containing "#{" is variable syntax that was not substituted. It is
            // rejected before matching, because it cannot equal a real feed id or name.
            if (feedIdOrName.Value.Contains("#{"))
                throw new DomainException($"The feed '{feedIdOrName}' referenced by the step '{actionName}' in this project could not be resolved. Please review your feed variable.");

            // IsMatch decides between id and name. If several feeds match, the first in query
            // order is used.
            var targetFeed = availableFeeds.FirstOrDefault(f => f.IsMatch(feedIdOrName));
            if (targetFeed == null)
                throw new DomainException($"The feed '{feedIdOrName}' referenced by the step '{actionName}' in this project no longer exists.");

            return targetFeed;
        }

        async Task<string> GetLatestVersionFromFeed(FeedId feedId, string packageId, CancellationToken cancellationToken)
        {
            // The feed is fetched again by id, and that document is what the package feed is built
            // from.
            var feedForSchedule = await feedDocumentStore.GetAsync(feedId.Value, cancellationToken);
            var feedSource = packageFeedFactory.CreatePackageFeed(feedForSchedule);
            // Pre-releases are excluded, so the default never picks a pre-release version.
            var packageVersionSearchOptions = new PackageVersionSearchOptions
            {
                AllowPreReleases = false
            };
            // Only one result is requested. Its first entry is taken as the latest version.
            var packageVersions = await feedSource.ListVersions(packageId, logger, packageVersionSearchOptions, cancellationToken, take: 1);

            var latestVersion = packageVersions.Item1.FirstOrDefault();
            // The null-conditional chain covers an empty result, a null version and a null string
            // alike. Each of these ends in a DomainException naming the package id.
            if (latestVersion?.Version?.ToString() == null)
            {
                throw new DomainException("Failed to find latest version for package " + packageId);
            }

            return latestVersion.Version.ToString();
        }

        /// <summary>
        /// This is a lazy iterator, so the process is read each time the result is enumerated. Each
        /// Git dependency of each enabled action yields one selection.
        /// </summary>
        public IEnumerable<SelectedGitResource> GetDefaultGitReferences(RunbookProcess process)
        {
            var actionsWithGitDependency = process.GetEnabledActionsWithExternalGitRepositoryDependency();
            foreach (var deploymentAction in actionsWithGitDependency)
            {
                foreach (var gitDependency in deploymentAction.GitDependencies)
                {
                    var selectedGitResource = new SelectedGitResource(
                        deploymentAction.Name,
                        new GitReferenceResource { GitRef = gitDependency.DefaultBranch.ToGitBranch().ToCanonicalName() });
                    // The reference name is set after construction because the constructor takes
                    // only the action name and the Git ref.
                    selectedGitResource.GitResourceReferenceName = gitDependency.Name;
                    yield return selectedGitResource;
                }
            }
        }

        async Task<RunbookSnapshotPackageReferenceResolver> CreatePackageReferenceResolver(ProjectReference projectReference, Runbook runbook, RunbookProcess process, CancellationToken cancellationToken)
        {
            // A new variable loader is built on every call, and no loader is kept between runs.
            var releaseAndRunbookSnapshotCreationVariableLoader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
            // The resolver runs as the system user, not as the caller. The authentication source
            // carries a fixed description of the work being done.
            var systemPrincipal = await octopusPrincipalLoader.GetPrincipalForUser(User.SystemUser, AuthenticationSourceDescriptor.None("Processing scheduled Runbook triggers"), cancellationToken);

            return new RunbookSnapshotPackageReferenceResolver(releaseAndRunbookSnapshotCreationVariableLoader, systemPrincipal, projectReference, runbook, process, tagTesterFactory, queryExecutor, null);
        }
    }
}
