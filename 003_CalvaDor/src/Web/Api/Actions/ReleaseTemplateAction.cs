/*
 * Builds the release template for a deployment process: which channel to use, the last release
 * version in that channel, how the next version is found, and one entry for each package reference
 * the process needs. ExecuteRegistered loads the process, settles the channel (from the query or a
 * default), and finds the owning project, either directly or through an owning release. It then
 * gathers feeds, variable sets and the current user into one variable collection.
 * CreateTemplatePackages reads that collection in a scope that BuildScope makes for each step. The
 * response links to itself and, when one exists, to the channel's last release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Nancy;
using Nancy.ModelBinding;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Core.Variables;
using Octopus.Data.Model;
using CalvaDor.Communications.Packages.ReleaseCreation;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class ReleaseTemplateAction : CustomActionWithIdResponder<ReleaseTemplateAction>
    {
        /// <summary>
        /// These static registrations describe the two outcomes this action can report: a
        /// ReleaseTemplateResource with 200, or a bad request carrying this fixed message when no
        /// channel can be settled on.
        /// </summary>
        private static readonly OctopusJsonRegistration<ReleaseTemplateResource> releaseTemplateRegistration = RegisterReturnedResponse<ReleaseTemplateResource>(HttpStatusCode.OK);
        private static readonly BadRequestRegistration channelIdRequiredRegistration = RegisterBadRequest("A channelId must be provided when more than one exists for that project and no default channel has been specified.");
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IDeploymentManifestFactory deploymentManifestFactory;
        private readonly DeploymentProcessRoutes deploymentProcessRoutes;
        private readonly ReleaseRoutes releaseRoutes;

        public ReleaseTemplateAction(IOctopusRelationalTransaction transaction, IDeploymentManifestFactory deploymentManifestFactory, DeploymentProcessRoutes deploymentProcessRoutes, ReleaseRoutes releaseRoutes)
        {
            this.transaction = transaction;
            this.deploymentManifestFactory = deploymentManifestFactory;
            this.deploymentProcessRoutes = deploymentProcessRoutes;
            this.releaseRoutes = releaseRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // id is a deployment process id; a missing process ends as not-found before any
            // channel or project work starts.
            var deploymentProcess = transaction.Load<DeploymentProcess>(id);

            if (deploymentProcess == null)
            {
                throw new ResourceNotFoundException(id);
            }

            var channelId = (string)Request.Query.channel;
            Channel channel;

            if (string.IsNullOrWhiteSpace(channelId))
            {
                // With no channel id, every channel of the process's project is handed to
                // FindAGoodDefault; a null result returns the bad-request registration instead of
                // throwing.
                channel = Channel.FindAGoodDefault(transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectId", deploymentProcess.ProjectId).ToList());
                if (channel == null)
                {
                    return channelIdRequiredRegistration.Response();
                }
            }
            else
            {
                // The null check below turns a null from LoadRequired into a not-found that names
                // the channel id from the query.
                channel = transaction.LoadRequired<Channel>(channelId);

                if (channel == null)
                {
                    throw new ResourceNotFoundException(channelId);
                }
            }

            // The Self link is created here so that a LastRelease link can be added to the same
            // collection further down.
            var result = new ReleaseTemplateResource
            {
                DeploymentProcessId = deploymentProcess.Id,
                Links = LinkCollection.Self(UrlTemplate.Resolve(deploymentProcessRoutes.GetTemplate, new {id = deploymentProcess.Id}))
            };

            // The owner id may name a Project or a Release; the Release load runs only when the
            // Project load returns null, and the cast to object lets both types share one variable
            // until the as casts split them apart.
            var owner = transaction.Load<Project>(deploymentProcess.OwnerId) ?? (object)transaction.Load<Release>(deploymentProcess.OwnerId);
            var project = owner as Project;
            var release = owner as Release;

            if (project == null && release != null)
            {
                project = transaction.LoadRequired<Project>(release.ProjectId);
            }
            // The releaseId query parameter is read only when the owner is not a release, so a
            // release owner always takes precedence.
            release = release ?? GetReleaseFromParameter();

            if (project == null)
            {
                throw new ResourceNotFoundException("project");
            }

            // This holds the latest-release view rows for all channels in the project, not just
            // this one; the template version calculation below needs the full set.
            var latestReleasesInProject = transaction.ApplyChecksToResultsOnly().TableQuery<LatestProjectChannelRelease>().View(Release.LatestByProjectChannelView).Where("ProjectId", UnarySqlOperand.Equal, project.Id).ToList();
            
            // Matches on the resolved channel's id, so a default channel picked when no channelId
            // came in still finds its last release. Single throws if the view holds more than one row
            // for the same channel.
            var lastReleaseForChannel = latestReleasesInProject.Any(x => x.ChannelId == channel.Id)
              ? transaction.Load<Release>(latestReleasesInProject.Single(x => x.ChannelId == channel.Id).Id)
              : null;

            // When the channel has no release yet, LastReleaseVersion and the LastRelease link
            // stay unset.
            if (lastReleaseForChannel != null)
            {
                result.LastReleaseVersion = lastReleaseForChannel.Version;
                result.Links.Add("LastRelease", UrlTemplate.Resolve(releaseRoutes.Get, new {id = lastReleaseForChannel.Id}));
            }

            // Feeds, the project group and variable sets are read through the
            // AsUserWithAllPermissions session, while channels, releases, projects and the user go
            // through the plain transaction.
            var querySession = transaction.AsUserWithAllPermissions();
            var feeds = querySession.Query<Feed>().ToList();
            var projectChannels = transaction.Query<Channel>().Where("ProjectId", UnarySqlOperand.Equal, project.Id).ToList();
            var projectGroup = querySession.LoadRequired<ProjectGroup>(project.ProjectGroupId);

            var projectSteps = deploymentProcess.GetPackageActions();
            var releaseSteps = deploymentProcess.GetDeployReleaseActions();

            // When a release is known, from the owner or the query, its project variable set
            // snapshot is used; otherwise the project's own variable set is used.
            var variableSet = querySession.LoadRequired<VariableSet>(release == null ? project.VariableSetId : release.ProjectVariableSetSnapshotId);

            // Library variable sets that cannot be loaded are dropped by NotNull, and the
            // variables of the rest are flattened into one list that seeds currentVariables.
            var libraryVariableSets = querySession.Load<LibraryVariableSet>(project.IncludedLibraryVariableSetIds).NotNull().Select(v => querySession.Load<VariableSet>(v.VariableSetId)).SelectMany(v => v.Variables).ToList();

            var user = transaction.Load<User>(OctopusPrincipal.Id);

            var currentVariables = new VariableCollection();
            currentVariables.AddRange(libraryVariableSets);

            var space = transaction.LoadRequired<Space>(project.SpaceId);

            // This collection is what the version template and each step's package and feed ids
            // are evaluated against.
            var variables = deploymentManifestFactory.CreateReleaseCreationVariables(channel, project, deploymentProcess, projectGroup, space, variableSet.Variables, user, currentVariables);

            // A donor package takes precedence: NextVersionIncrement is computed only when no
            // donor package is set and a template is.
            if (project.VersioningStrategy.DonorPackage != null)
            {
                //donor package  step name, or blank if none matching this one
                var donorPackageStep = projectSteps.SingleOrDefault(p => p.Id.Equals(project.VersioningStrategy.DonorPackage.DeploymentActionId, StringComparison.OrdinalIgnoreCase));
                if (donorPackageStep != null) result.VersioningPackageStepName = donorPackageStep.Name;
            }
            else if (project.VersioningStrategy.Template != null)
            {
                result.NextVersionIncrement = ReleaseCreationFactory.GetVersionFromTemplate(project, channel.Id, variables, latestReleasesInProject, projectChannels);
            }

            // lastReleaseForChannel is passed on so that each package entry can report the version
            // chosen in that release.
            result.Packages = CreateTemplatePackages(projectSteps, channel, project, variables, lastReleaseForChannel, feeds);

            return releaseTemplateRegistration.ReturnOctopusJson(this, result);
        }

        /// <summary>
        /// Yields one entry per package reference of each step that applies to the channel; a step
        /// with an empty Channels list applies to all channels. For example, when building for
        /// Channels-1, a step limited to Channels-2 is skipped, while a step with no channels and
        /// two package references adds two entries. Each step gets its own scope from BuildScope,
        /// so PackageId and FeedId are evaluated with the variable values for that action, project
        /// and channel.
        /// </summary>
        protected List<ReleaseTemplatePackage> CreateTemplatePackages(
            IList<DeploymentAction> packageSteps,
            Channel channel,
            Project project,
            VariableCollection variables,
            Release lastReleaseForChannel,
            List<Feed> feeds)
        {
            return (from packageStep in packageSteps
                    where !packageStep.Channels.Any() || packageStep.Channels.Contains(channel.Id)
                    let actionName = packageStep.Name
                    let scope = BuildScope(project, packageStep, channel)
                    let scopeVariables = variables.ToDictionary(scope)
                    from packageReference in packageStep.Packages
                    let packageId = scopeVariables.Evaluate(packageReference.PackageId)
                    let feedId = scopeVariables.Evaluate(packageReference.FeedId)
                    let lastSelection = lastReleaseForChannel?.SelectedPackages.FirstOrDefault(p => p.ActionName == actionName && p.PackageReferenceName == packageReference.Name)
                    let lastSelectedVersion = lastSelection?.Version
                    let feed = feeds.FirstOrDefault(f => f.Id == feedId)
                    let feedName = feed?.Name
                    let projectName = DeploymentActionExtensions.IsDeployReleaseAction(packageStep)
                        ? this.transaction.Load<Project>(scopeVariables.Get(SpecialVariables.Action.DeployRelease.ProjectId))?.Name
                        : null
                    let hasReferences = packageId.Contains("#{") || feedId.Contains("#{")
                    select new ReleaseTemplatePackage
                    {
                        // The last selection must match on both action name and package reference
                        // name. ProjectName is filled only for deploy-release steps, from the
                        // project id in scope. IsResolvable is false if either evaluated id still
                        // contains "#{" or the feed id matched none of the loaded feeds; for
                        // example, a PackageId left as "#{App}" gives false even when the feed
                        // exists.
                        ActionName = actionName,
                        PackageReferenceName = packageReference.Name,
                        VersionSelectedLastRelease = lastSelectedVersion,
                        PackageId = packageId,
                        FeedId = feedId,
                        FeedName = feedName,
                        ProjectName = projectName,
                        IsResolvable = !hasReferences && feed != null
                    }).ToList();
        }

        /// <summary>
        /// Builds entries for deploy-release steps: PackageId holds the evaluated project id, and
        /// every entry points at the first BuiltIn feed under the fixed name "Project release". The
        /// last selection is matched on action name alone, and IsResolvable depends only on the
        /// project id holding no "#{".
        /// </summary>
        protected List<ReleaseTemplatePackage> CreateTemplateProjects(
            IList<DeploymentAction> projectSteps,
            Channel channel,
            Project project,
            VariableCollection variables,
            Release lastReleaseForChannel)
        {
            // First throws when no BuiltIn feed exists, before any step is examined.
            var builtInReleaseFeed = transaction.AsUserWithAllPermissions().TableQuery<Feed>().Where(f=>f.FeedType == FeedType.BuiltIn).First();
            return (from pack in projectSteps
                    where !pack.Channels.Any() || pack.Channels.Contains(channel.Id)
                    let actionName = pack.Name
                    let scope = BuildScope(project, pack, channel)
                    let scopeVariables = variables.ToDictionary(scope)
                    let projectId = scopeVariables.Get(SpecialVariables.Action.DeployRelease.ProjectId)
                    let deployProject = transaction.Load<Project>(projectId)
                    let lastSelection = lastReleaseForChannel?.SelectedPackages.FirstOrDefault(p => p.ActionName == actionName)
                    let lastSelectedVersion = lastSelection?.Version
                    let hasReferences = projectId.Contains("#{")
                    select new ReleaseTemplatePackage
                    {
                        ActionName = actionName,
                        VersionSelectedLastRelease = lastSelectedVersion,
                        PackageId = projectId,
                        ProjectName = deployProject?.Name,
                        FeedId = builtInReleaseFeed.Id,
                        FeedName = "Project release",
                        IsResolvable = !hasReferences
                    }).ToList();
        }

        /// <summary>
        /// The scope combines the action, project and channel ids with Private set to
        /// true.ToString(), which is "True". Both builders call this with the channel that
        /// ExecuteRegistered resolved.
        /// </summary>
        private static ScopeScenario BuildScope(Project project, DeploymentAction action, Channel channel)
        {
            var scope = new ScopeSpecificationBuilder();
            scope.Add(ScopeField.Action, action.Id);
            scope.Add(ScopeField.Project, project.Id);
            scope.Add(ScopeField.Private, true.ToString());
            scope.Add(ScopeField.Channel, channel.Id);
            return new ScopeScenario(scope);
        }

        /// <summary>
        /// A missing releaseId gives null without any load; an id that loads nothing also gives
        /// null, and the caller then falls back to the project's variable set.
        /// </summary>
        private Release GetReleaseFromParameter()
        {
            var releaseId = (string)Request.Query.releaseId;
            return releaseId != null ? transaction.Load<Release>(releaseId) : null;
        }
    }
}
