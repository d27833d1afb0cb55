/*
 * Overwrites an existing action template with a community action template. It snapshots the
 * current state first, copies the scalar fields and parameters, replaces properties and packages
 * wholesale, reconciles step package info, and finally polyfills packages against the snapshot.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplateUpdater
    {
        public static void Update(OctopusProjectFeed octopusProjectFeed, ActionTemplate actionTemplate, CommunityActionTemplate communityActionTemplate)
        {
            // get a copy of the current version here to pass to the polyfilling task below
            var oldVersion = actionTemplate.TakeSnapshot(Guid.NewGuid().ToString().ToActionTemplateId());

            actionTemplate.ChangeDescription(communityActionTemplate.Description);
            actionTemplate.ChangeName(communityActionTemplate.Name);
            actionTemplate.IncrementVersion(communityActionTemplate.Version);
            actionTemplate.ChangeActionType(communityActionTemplate.ActionType);
            actionTemplate.ChangeCommunityActionTemplateId(communityActionTemplate.Id);
            actionTemplate.ChangeParameters(communityActionTemplate.Parameters);
            // Clearing before AddRange means properties or packages absent from the community
            // template are removed rather than kept.
            actionTemplate.Properties.Clear();
            actionTemplate.Properties.AddRange(communityActionTemplate.Properties);
            actionTemplate.Packages.Clear();
            actionTemplate.Packages.AddRange(communityActionTemplate.Packages);

            // There are three cases: if the community template uses a step package, its version
            // and inputs are set; if only the local template did, that info is removed; if neither
            // did, nothing changes.
            if (communityActionTemplate.IsFromStepPackage())
            {
                actionTemplate.ChangeStepPackageInfo(communityActionTemplate.StepPackageVersion, communityActionTemplate.Inputs);
            }
            else if (actionTemplate.IsFromStepPackage())
            {
                actionTemplate.RemoveStepPackageInfo();
            }

            // The snapshot taken before any change is passed here, so the polyfill sees both the
            // old and the updated template.
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(octopusProjectFeed, actionTemplate, oldVersion);
        }
    }
}
