/*
 * Turns a project resource's automatic release creation settings into the stored release creation
 * strategy. When auto-create is off, the strategy is cleared. When it is on, the settings are
 * checked against the deployment process and the project's channels, and any failure sets a
 * bad-request veto and leaves the model's strategy unchanged. A valid strategy is rebuilt with its
 * package reference mapped to IDs and its channel copied. Package selection prefers the newer
 * package field and falls back to a legacy step ID.
 */
using System;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ReleaseCreationStrategyWillBeUpdatedRule : PersistenceRule<Project, ProjectResource>
    {
        public IRelationalTransaction Transaction { get; set; }
        public IDeploymentActionPackageNameMapper DeploymentActionPackageNameMapper { get; set; }

        public override string Description => "A release creation strategy can be specified to allow automatic release creation when a package is pushed to the built-in repository.";

        protected override void AfterMapBeforeStore(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            // Turning the feature off drops any stored strategy, whatever the resource's strategy
            // holds.
            if (!resource.AutoCreateRelease)
            {
                model.ReleaseCreationStrategy = null;
                return;
            }

            // On failure the veto is already set and the model keeps its previous strategy.
            if (!IsReleaseCreationStrategyValid(model, resource, context)) return;

            var releaseCreationStrategy = resource.ReleaseCreationStrategy;

            // The strategy is non-null here, because validation required a package derived from
            // it; package names are mapped to IDs using the project ID.
            model.ReleaseCreationStrategy = new ReleaseCreationStrategy
            {
                ReleaseCreationPackage = DeploymentActionPackageNameMapper.MapToIds(model.Id, GetReleaseCreationPackage(releaseCreationStrategy)),
                ChannelId = releaseCreationStrategy.ChannelId
            };
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure after setting its message. The
        /// checks are that a package step is given, that the step exists in the deployment process,
        /// that the named package exists on that step, that a channel is chosen when the project
        /// has more than one, and that this channel belongs to the project.
        /// </summary>
        bool IsReleaseCreationStrategyValid(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            // has release creation package?
            var rcs = resource.ReleaseCreationStrategy;
            var releaseCreationPackage = GetReleaseCreationPackage(rcs);
            if (releaseCreationPackage == null || string.IsNullOrEmpty(releaseCreationPackage.DeploymentAction))
            {
                context.VetoResponse = ErrorResponse.BadRequest("A package step must be provided to enable Automatic Release Creation.");
                return false;
            }

            // that step exists
            var dp = Transaction.Load<DeploymentProcess>(model.DeploymentProcessId);
            var action = dp.FindAction(releaseCreationPackage.DeploymentAction);
            if (action == null)
            {
                context.VetoResponse = ErrorResponse.BadRequest("The package step provided could not be found in the project's deployment process (see Automatic Release Creation settings).");
                return false;
            }

            // that specific package exists
            var packageId = releaseCreationPackage.PackageReference;
            // An empty package reference skips this check; otherwise the reference may match a
            // package by ID or by name.
            if (!string.IsNullOrEmpty(packageId))
            {
                if (!action.Packages.TryGetByIdOrName(packageId, out _))
                {
                    context.VetoResponse = ErrorResponse.BadRequest("The Automatic Release Creation package could not be found (see Automatic Release Creation settings)");
                    return false;
                }
            }

            // if multiple channels because still using channel config, we have to uniquely identify one when creating a release
            var channelCount = Transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectId", model.Id).Count();
            if (string.IsNullOrWhiteSpace(rcs.ChannelId) && channelCount > 1)
            {
                context.VetoResponse = ErrorResponse.BadRequest("A channel ID must be provided to enable Automatic Release Creation.");
                return false;
            }

            // the channel has to be in this project
            if (!string.IsNullOrWhiteSpace(rcs.ChannelId))
            {
                var channel = Transaction.LoadRequired<Channel>(rcs.ChannelId);
                // The ownership test uses exact, case-sensitive string equality.
                if (channel.ProjectId != resource.Id)
                {
                    context.VetoResponse = ErrorResponse.BadRequest("The specified Automatic Release Creation channel belongs to a different project.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the package to use. It returns the newer ReleaseCreationPackage if that names a
        /// deployment action, otherwise a package built from the legacy step ID, otherwise null.
        /// Through the null-conditional access, a null strategy also returns null.
        /// </summary>
        static DeploymentActionPackageResource GetReleaseCreationPackage(ReleaseCreationStrategyResource rcs)
        {
            // Use the ReleaseCreationPackage if it exist, otherwise use the LegacyReleaseCreationPackageStepId for back compat
            if (!string.IsNullOrEmpty(rcs?.ReleaseCreationPackage?.DeploymentAction))
            {
                return rcs.ReleaseCreationPackage;
            }

            // A legacy step ID on its own yields a package whose DeploymentAction is that ID and
            // whose package reference is unset, so the package check later is skipped.
            if (string.IsNullOrEmpty(rcs?.LegacyReleaseCreationPackageStepId)) return null;

            return new DeploymentActionPackageResource
            {
                DeploymentAction = rcs.LegacyReleaseCreationPackageStepId
            };
        }
    }
}
