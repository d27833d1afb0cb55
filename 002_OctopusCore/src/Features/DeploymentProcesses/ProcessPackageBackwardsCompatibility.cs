/*
 * Fills in package properties on every action of a process resource, pairing each action with its
 * stored counterpart by id. For each action it first syncs three current property keys with their
 * deprecated NuGet-named keys. It then syncs the packages with the package parameters. Finally it
 * hands the action and its model to the package polyfill, which is given the feed store.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DeploymentProcesses;

/// <summary>
/// The first-version process resources (runbook processes) carry only deployment steps; their
/// actions get the same package polyfill as the second-version resources.
/// </summary>
public static partial class ProcessPackageBackwardsCompatibility
{
    public static void PolyfillActionPackageProperties(IProcessResource resource, IProcess model, IDocumentStore<Feed, string> feedDocumentStore)
    {
        // Flattens the steps into their actions, so a step with no actions adds nothing.
        foreach (var deploymentAction in resource.Steps.SelectMany(step => step.Actions))
        {
            SyncDeprecatedProperties(deploymentAction.Properties,
                Octopus.Variables.Special.SpecialVariables.Action.Package.PackageId,
                Octopus.Variables.Special.SpecialVariables.Action.Package.NuGetPackageId);

            SyncDeprecatedProperties(deploymentAction.Properties,
                Octopus.Variables.Special.SpecialVariables.Action.Package.PackageVersion,
                Octopus.Variables.Special.SpecialVariables.Action.Package.NuGetPackageVersion);

            SyncDeprecatedProperties(deploymentAction.Properties,
                Octopus.Variables.Special.SpecialVariables.Action.Package.FeedId,
                Octopus.Variables.Special.SpecialVariables.Action.Package.NuGetFeedId);

            // This is null when the model has no action with this id, and SingleOrDefault throws
            // if two stored actions share the id.
            var deploymentActionModel = model.AllActions.SingleOrDefault(x => x.Id == deploymentAction.Id);

            SynchronizePackagesWithPackageParameters(deploymentAction);

            DeploymentActionPackageBackwardsCompatibility.PolyfillPackagesFromResource(feedDocumentStore, deploymentAction, deploymentActionModel);
        }
    }
}
