/*
 * Converts template snapshot types back into live process model objects: steps, their actions, and
 * each action's container. ToDeploymentStep builds a DeploymentStep and converts each of its
 * actions with ToDeploymentAction. That method in turn builds the container with
 * ToDeploymentActionContainer. ProjectTemplateSnapshot.ToDeploymentProcess uses ToDeploymentStep
 * to rebuild a process.
 */
using Octopus.Core.Model.Projects;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot;

public static class ProjectTemplateSnapshotExtensionMethods
{
    public static DeploymentStep ToDeploymentStep(this ProjectTemplateStepSnapshot snapshot)
    {
        var deploymentStep = new DeploymentStep
        {
            Id = snapshot.Id,
            Name = snapshot.Name,
            Condition = snapshot.Condition,
            StartTrigger = snapshot.StartTrigger,
            PackageRequirement = snapshot.PackageRequirement,
        };

        // The slug is applied through ChangeSlug after construction rather than in the
        // initializer.
        deploymentStep.ChangeSlug(snapshot.Slug);

        deploymentStep.Properties.AddRange(snapshot.Properties);

        // Actions are converted and added in the snapshot's order.
        foreach (var action in snapshot.Actions)
        {
            deploymentStep.Actions.Add(action.ToDeploymentAction());
        }

        return deploymentStep;
    }
    
    public static DeploymentAction ToDeploymentAction(this ProjectTemplateActionSnapshot snapshot)
    {
        var deploymentAction = new DeploymentAction
        {
            Id = snapshot.Id,
            Name = snapshot.Name,
            ActionType = snapshot.ActionType,
            Notes = snapshot.Notes,
            WorkerPoolIdOrName = snapshot.WorkerPoolIdOrName,
            WorkerPoolVariable = snapshot.WorkerPoolVariable,
            Container = snapshot.Container.ToDeploymentActionContainer(),
            IsDisabled = snapshot.IsDisabled,
            IsRequired = snapshot.IsRequired,
            EnvironmentsVariable = snapshot.EnvironmentsVariable,
            ExcludedEnvironmentsVariable = snapshot.ExcludedEnvironmentsVariable,
            ChannelsVariable = snapshot.ChannelsVariable,
            TenantTagsVariable = snapshot.TenantTagsVariable,
            Condition = snapshot.Condition,
        };

        deploymentAction.ChangeSlug(snapshot.Slug);

        // Environment, channel and tenant tag references are converted from their snapshot forms
        // into the IdOrName reference types the live action stores. Packages are added as they
        // are.
        deploymentAction.Environments.AddRange(snapshot.Environments.Select(e => e.ToDeploymentEnvironmentIdOrName()));
        deploymentAction.ExcludedEnvironments.AddRange(snapshot.ExcludedEnvironments.Select(e => e.ToDeploymentEnvironmentIdOrName()));
        deploymentAction.Channels.AddRange(snapshot.Channels.Select(c => c.ToChannelIdOrName()));
        deploymentAction.TenantTags.AddRange(snapshot.TenantTags.Select(t => t.ToTagCanonicalIdOrName()));
        deploymentAction.Packages.AddRange(snapshot.Packages);

        // Git dependencies are added one at a time through Add rather than AddRange.
        foreach (var gitDependency in snapshot.GitDependencies)
        {
            deploymentAction.GitDependencies.Add(gitDependency);
        }

        deploymentAction.Properties.AddRange(snapshot.Properties);

        return deploymentAction;
    }

    public static DeploymentActionContainer ToDeploymentActionContainer(
        this ProjectTemplateDeploymentActionContainerSnapshot snapshot)
    {
        // Carries the same four values back across. Which one takes effect is still decided by the
        // precedence in GetContainerExecutionOption on the snapshot side.
        return new DeploymentActionContainer
        {
            Image = snapshot.Image,
            FeedIdOrName = snapshot.FeedIdOrName,
            GitUrl = snapshot.GitUrl,
            Dockerfile = snapshot.Dockerfile
        };
    }
}
