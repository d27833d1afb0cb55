/*
 * Builds the template a new release of a project channel starts from. It finds the channel's last
 * release in the given list and takes the process's enabled package actions. Those actions go to
 * the version creator for the versioning strategy and to the package creator for package
 * templates. All resolved enabled actions go to the git resource creator. Package templates that
 * share a step name and package reference name must agree on feed and package id, or a
 * DomainException is thrown; otherwise each pair keeps one template. The result carries a self
 * link, plus a LastRelease link only when a last release exists.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Features.Packages;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using Octopus.Variables;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.DeploymentProcesses
{
    public class ReleaseTemplateCreator
    {
        private readonly TemplatePackageCreator releaseTemplatePackageCreator;
        private readonly TemplateGitResourceCreator releaseTemplateGitResourceCreator;
        private readonly VersionTemplateCreator versionTemplateCreator;

        public ReleaseTemplateCreator(
            TemplatePackageCreator releaseTemplatePackageCreator,
            TemplateGitResourceCreator releaseTemplateGitResourceCreator,
            VersionTemplateCreator versionTemplateCreator)
        {
            this.releaseTemplatePackageCreator = releaseTemplatePackageCreator;
            this.releaseTemplateGitResourceCreator = releaseTemplateGitResourceCreator;
            this.versionTemplateCreator = versionTemplateCreator;
        }

        public async Task<ReleaseTemplateResource> Create(
            Project project,
            DeploymentProcess deploymentProcess,
            ReleaseDeploymentSettings releaseDeploymentSettings,
            Channel channel,
            VariableCollection variables,
            List<Release> latestChannelReleases,
            Func<IReadOnlyCollection<Channel>> loadProjectChannels,
            IReadOnlyCollection<Feed> feeds,
            Func<string, CancellationToken, Task<Project>> loadProjectById,
            CancellationToken cancellationToken)
        {
            var projectPath = deploymentProcess.ProjectPath;

            // SingleOrDefault gives null when no release in the list belongs to this channel, and
            // throws if more than one does. A null here flows on to the package and git creators,
            // leaves LastReleaseVersion null and omits the LastRelease link.
            var lastReleaseForChannel = latestChannelReleases.SingleOrDefault(x => x.ChannelId == channel.Id.ToChannelId());

            // The same action list feeds both the version strategy and the package templates.
            var deploymentPackageActions = deploymentProcess.GetEnabledPackageActions();

            var versionStrategyResult = versionTemplateCreator.Create(
                deploymentPackageActions,
                variables,
                latestChannelReleases,
                releaseDeploymentSettings,
                project,
                channel,
                loadProjectChannels);

            var releasePackageTemplates = await GetPackagesForDeploymentProcess(
                deploymentPackageActions,
                variables,
                lastReleaseForChannel,
                feeds,
                loadProjectById,
                project,
                channel,
                cancellationToken);

            // Git resources are built from every resolved enabled action, not only from the
            // package actions used above.
            var gitReferenceResources = releaseTemplateGitResourceCreator.CreateTemplateGitResourcesForRelease(
                deploymentProcess.GetAllResolvedEnabledActions().ToArray(),
                variables,
                lastReleaseForChannel, 
                project,
                channel);

            var template = new ReleaseTemplateResource
            {
                DeploymentProcessId = deploymentProcess.Id.ToLegacyStringId(),
                VersioningPackageStepName = versionStrategyResult.VersioningPackageStepName,
                VersioningPackageReferenceName = versionStrategyResult.VersioningPackageReferenceName,
                NextVersionIncrement = versionStrategyResult.NextVersionIncrement,
                Links = Links(deploymentProcess.SpaceId, projectPath, lastReleaseForChannel),
                Packages = releasePackageTemplates,
                GitResources = gitReferenceResources,
                LastReleaseVersion = lastReleaseForChannel?.Version
            };
            return template;
        }

        /// <summary>
        /// Collapses the package templates to one per step name and package reference name,
        /// rejecting pairs whose templates disagree.
        /// </summary>
        async Task<List<ReleaseTemplatePackage>> GetPackagesForDeploymentProcess(
            IReadOnlyList<DeploymentAction> deploymentPackageActions,
            VariableCollection variables,
            Release lastReleaseForChannel,
            IReadOnlyCollection<Feed> feeds,
            Func<string, CancellationToken, Task<Project>> loadProjectById,
            Project project,
            Channel channel,
            CancellationToken cancellationToken)
        {
            var allPackages = (await releaseTemplatePackageCreator.CreateTemplatePackagesForRelease(deploymentPackageActions, variables, lastReleaseForChannel, feeds, loadProjectById, project, channel, cancellationToken));
            // Despite its name this holds every group, including single ones; each group's key is
            // the step name and package reference name pair.
            var duplicatePackageGroups = allPackages
                .GroupBy(p => new ActionPackageReference(p.ActionName, p.PackageReferenceName))
                .ToList();
            
            // Skip(1).Any() picks groups of two or more without counting the whole group. Feeds
            // are checked before package ids, so a group that differs in both reports only its
            // feeds. For example, two templates for step 'Deploy', package 'web', on feeds A and B
            // throw and list both feed names.
            duplicatePackageGroups.Where(g => g.Skip(1).Any())
                .ForEach(g =>
                {
                    // DistinctBy keeps the first template per feed id, so the message names each
                    // conflicting feed once.
                    var distinctFeeds = g.DistinctBy(p => p.FeedId).ToList();
                    if (distinctFeeds.Count > 1)
                    {
                        ThrowInvalidPackagesException("Feeds", p => p.FeedName, distinctFeeds);
                    }

                    var distinctPackageIds = g.DistinctBy(p => p.PackageId).ToList();
                    if (distinctPackageIds.Count > 1)
                    {
                        ThrowInvalidPackagesException("Packages", p => p.PackageId, distinctPackageIds);
                    }
                });

            // GroupBy keeps groups in order of first appearance, and First takes the earliest
            // template of each. Other templates in a group match it on feed and package id and are
            // dropped.
            var distinctPackages = duplicatePackageGroups
                .Select(g => g.First())
                .ToList();

            return distinctPackages;
        }

        /// <summary>
        /// Always throws. It is only called with two or more templates from one group, so the first
        /// template's step and package names stand for all of them.
        /// </summary>
        static void ThrowInvalidPackagesException(string displayName, Func<ReleaseTemplatePackage, string> valueSelector, IReadOnlyList<ReleaseTemplatePackage> packages)
        {
            var firstActionName = packages.FirstOrDefault()?.ActionName;
            var firstPackageReferenceName = packages.FirstOrDefault()?.PackageReferenceName;
            throw new DomainException(
                "Unable to create a release because at least two packages on the deployment, provisioning and deprovisioning processes have the same Step Name/Package " +
                $"Name combination (Step: '{firstActionName}', Package: '{firstPackageReferenceName}') " +
                $"while referencing different {displayName} [{string.Join(", ", packages.Select(p => $"'{valueSelector(p)}'"))}]. " +
                "To resolve this issue, rename the step or package name for one of these package references so they are not the same.");
        }
        
        /// <summary>
        /// Self points at the project's deployment process template route in the space.
        /// </summary>
        LinkCollection Links(SpaceId spaceId, ProjectPath projectPath, Release lastReleaseForChannel)
        {
            var routes = Route.Api.ForSpace(spaceId);
            var links = LinkCollection.Self(UrlTemplate.Resolve(routes.ForProject(projectPath).DeploymentProcess.GetTemplate));
            if (lastReleaseForChannel != null)
                links.Add("LastRelease", UrlTemplate.Resolve(routes.Releases.Get, new { id = lastReleaseForChannel.Id }));
            return links;
        }
    }
}
