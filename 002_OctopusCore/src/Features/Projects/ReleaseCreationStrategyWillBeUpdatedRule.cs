/*
 * Checks and applies a project's automatic release creation settings while a project is being
 * modified. Apply clears the strategy when the command turns the feature off; otherwise it runs
 * AssertReleaseCreationStrategyIsValid first and only then stores a new strategy whose package is
 * mapped to ids against the project's deployment process. Validation resolves the chosen step from
 * the command, falling back to a legacy step id. It then checks the step's existence and enabled
 * state, the package and its feed, and the channel rules. Each failed check throws a
 * DomainException carrying one of the fixed messages below.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects
{
    public class ReleaseCreationStrategyWillBeUpdatedRule
    {
        /// <summary>
        /// User-facing messages, one per validation failure in
        /// AssertReleaseCreationStrategyIsValid.
        /// </summary>
        private static readonly string ARCNeedsPackageStep =
            "A package step must be provided to enable Automatic Release Creation.";
        private static readonly string PackageStepNotFound =
            "The package step provided could not be found in the project's deployment process (see Automatic Release Creation settings, via Project > Triggers).";
        private static readonly string PackageStepDisabled =
            "The package step provided is disabled (see Automatic Release Creation settings, via Project > Triggers).";
        private static readonly string ARCPackageNotFound =
            "The Automatic Release Creation package could not be found (see Automatic Release Creation settings, via Project > Triggers)";
        private static readonly string ARCPackageFeed =
            "The Automatic Release Creation (ARC) package must be sourced from the Octopus built-in feed. ARC settings can be found at Project > Triggers https://help.example/AutoReleaseCreation";
        private static readonly string ChannelIdRequiredForARC =
            "A channel ID must be provided to enable Automatic Release Creation.";
        private static readonly string ARCChannelProject = "The specified Automatic Release Creation channel belongs to a different project.";
        /// <summary>
        /// Feed store, read only by the built-in feed check.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Octopus.Core.Model.Feeds.Feed, string> feedDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        /// <summary>
        /// Deployment process store, read once during validation and again in Apply for id mapping.
        /// </summary>
        private readonly IDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;

        public ReleaseCreationStrategyWillBeUpdatedRule(
            IReadOnlyDocumentStore<Octopus.Core.Model.Feeds.Feed, string> feedDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier>
                deploymentProcessDocumentStore)
        {
            this.feedDocumentStore = feedDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        }

        public async Task Apply(Model.Projects.Project model, ModifyProjectCommand command, CancellationToken cancellationToken)
        {
            if (!command.AutoCreateRelease)
            {
                // If auto release creation is toggled off, we cleanup the ReleaseCreationStrategy from the model.
                model.ChangeReleaseCreationStrategy(null);
                return;
            }

            // The project reference supplies the deployment process id used both for validation
            // and for mapping.
            var projectReference = ProjectReference.FromProjectPath(model, model.ToProjectPath());

            // Validation runs before the model is touched, so an invalid command throws and leaves
            // the existing strategy unchanged.
            await AssertReleaseCreationStrategyIsValid(
                projectReference.DeploymentProcessId,
                //We want the existing DeploymentActionId to verify it hasn't been unexpectedly disabled
                model.ReleaseCreationStrategy?.ReleaseCreationPackage?.DeploymentActionId,
                command,
                cancellationToken);

            // The package is resolved again here; validation has already ensured it is non-null
            // and names a step.
            var rcs = command.ReleaseCreationStrategy;
            var releaseCreationPackage = GetReleaseCreationPackage(rcs);
            // Reads the process with all permissions, so mapping works no matter what the current
            // user may see.
            var deploymentProcess = await deploymentProcessDocumentStore
                .AsUserWithAllPermissions("DeploymentActionPackageNameMapper reads the deployment process to map packages, regardless of permissions")
                .GetAsync(projectReference.DeploymentProcessId, cancellationToken);
            // ChannelId may stay null, which validation allows only when the project has at most
            // one channel.
            model.ChangeReleaseCreationStrategy(new ReleaseCreationStrategy
            {
                ReleaseCreationPackage = DeploymentActionPackageNameMapper.MapToIds(deploymentProcess, releaseCreationPackage),
                ChannelId = rcs.ChannelId?.Value
            });
        }

        private async Task AssertReleaseCreationStrategyIsValid(
            DeploymentProcessIdentifier deploymentProcessIdentifier,
            DeploymentActionIdOrName deploymentActionIdOrName,
            ModifyProjectCommand command,
            CancellationToken cancellationToken)
        {
            // Uses the same resolution as Apply, so legacy step ids are validated just like the
            // newer package resource.
            var rcsPackage = GetReleaseCreationPackage(command.ReleaseCreationStrategy);

            // A missing package, or one whose step is null or empty, is rejected before any store
            // is read.
            if (rcsPackage == null || string.IsNullOrEmpty(rcsPackage.DeploymentAction?.Value))
            {
                throw new DomainException(ARCNeedsPackageStep);
            }

            var rcs = command.ReleaseCreationStrategy;
            var deploymentProcess =
                await deploymentProcessDocumentStore.GetAsync(deploymentProcessIdentifier, cancellationToken);
            // SingleOrDefault yields null when nothing matches and throws if more than one
            // resolved action matches.
            var deploymentAction = deploymentProcess.GetAllResolvedActions().SingleOrDefault(s => s.IsMatch(rcsPackage.DeploymentAction));

            if (deploymentAction == null)
            {
                throw new DomainException(PackageStepNotFound);
            }

            // A disabled step passes only when it is the step already saved on the project, so
            // existing settings stay valid after the step is disabled.
            if (deploymentAction.IsDisabled)
            {
                if (!deploymentAction.IsMatch(deploymentActionIdOrName))
                    throw new DomainException(PackageStepDisabled);
            }

            var packageReference = rcsPackage.PackageReference;
            // The package reference is checked against the step only when one is given; a failure
            // result means no package on the step has that id or name.
            if (!string.IsNullOrEmpty(packageReference?.Value))
            {
                if (deploymentAction.Packages.TryGetByIdOrName(packageReference.Value) is Octopus.Data.IFailureResult)
                {
                    throw new DomainException(ARCPackageNotFound);
                }
            }

            // The feed check runs whether or not a package reference was given; a false result
            // ends validation with ARCPackageFeed.
            if (!PackageFromABuiltInFeed(deploymentAction.Packages, packageReference, feedDocumentStore))
            {
                throw new DomainException(ARCPackageFeed);
            }

            // More than one channel, the ARC strategy will require a channel to be specified.
            if (string.IsNullOrWhiteSpace(rcs.ChannelId?.Value) && channelDocumentStore.Query().Count(c => c.ProjectId == command.ProjectId) > 1)
            {
                throw new DomainException(ChannelIdRequiredForARC);
            }

            // An explicit channel must belong to the project being modified, even when the project
            // has only one channel.
            if (!string.IsNullOrWhiteSpace(rcs.ChannelId?.Value))
            {
                var channel = await channelDocumentStore.GetAsync(rcs.ChannelId!.Value, CancellationToken.None);
                // A channel from another project is rejected.
                if (channel.ProjectId != command.ProjectId)
                {
                    throw new DomainException(ARCChannelProject);
                }
            }
        }

        private static bool PackageFromABuiltInFeed(
            CalvaDor.Extensibility.HostServices.Model.PackageReferenceCollection packageReference,
            PackageReferenceIdOrName packageReferenceIdOrName,
            IReadOnlyDocumentStore<Octopus.Core.Model.Feeds.Feed, string> feedDocumentStore)
        {
            // A package counts as built-in when its feed exists and either has the built-in feed
            // type or has the built-in releases feed id, compared case-insensitively.
            bool IsFromBuiltInFeed(CalvaDor.Extensibility.HostServices.Model.PackageReference packageToCheck)
            {
                // Find takes the package's feed id or name; a null result means the check fails.
                var feed = feedDocumentStore.Find(packageToCheck.FeedIdOrName);
                return feed != null
                       && (feed.FeedType == FeedType.BuiltIn
                           || string.Equals(feed.Id, Octopus.Core.Model.Feeds.Feed.BuiltInReleases.Value,
                               System.StringComparison.OrdinalIgnoreCase));
            }

            // Check for package references with the same package ID
            if (packageReference.TryGetByName(packageReferenceIdOrName?.Value) is Octopus.Data.ISuccessResult<
                    CalvaDor.Extensibility.HostServices.Model.PackageReference> pkg)
            {
                // A named package reference on the step decides the result by its own feed.
                return IsFromBuiltInFeed(pkg.Value);
            }

            // Check for packages with the same package ID
            if (packageReference.HasPrimaryPackage &&
                packageReference.PrimaryPackage.Id == packageReferenceIdOrName?.Value)
            {
                // Otherwise the step's primary package is used, but only when its Id equals the
                // requested value.
                return IsFromBuiltInFeed(packageReference.PrimaryPackage);
            }

            // Neither a named reference nor the primary package matched, so the package is treated
            // as not built-in.
            return false;
        }

        /// <summary>
        /// Picks the package resource from the strategy: the newer ReleaseCreationPackage when it
        /// names a step, else a resource built from the legacy step id. For example, a strategy
        /// with no package but a legacy step id gives a resource whose DeploymentAction comes from
        /// that id and whose PackageReference is unset. A null strategy, or one with neither field,
        /// yields null.
        /// </summary>
        private static DeploymentActionPackageResource GetReleaseCreationPackage(ReleaseCreationStrategyResource rcs)
        {
            DeploymentActionPackageResource releaseCreationPackage;
            if (rcs is null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(rcs.ReleaseCreationPackage?.DeploymentAction?.Value))
            {
                if (!string.IsNullOrEmpty(rcs.LegacyReleaseCreationPackageStepId))
                {
                    // The legacy value carries only a step, so no package reference is set.
                    releaseCreationPackage = new DeploymentActionPackageResource
                    {
                        DeploymentAction = rcs.LegacyReleaseCreationPackageStepId.ToDeploymentActionIdOrName()
                    };
                }
                else
                {
                    return null;
                }
            }
            else
            {
                releaseCreationPackage = rcs.ReleaseCreationPackage;
            }

            return releaseCreationPackage;
        }
    }
}
