/*
 * Converts a stored deployment into the API resource returned to clients, then adds hypermedia
 * links to related resources. ToDeploymentResource copies the fields across, turns priority and
 * debug mode into contract value types through their string names, and sets optional parts only
 * when the source has them. It then hands the filled resource to AddLinks, which builds every link
 * URL from the deployment's own ids. Modification details come from the deployment's metadata
 * rather than from its fields.
 */
using Octopus.Core.BuildInformation;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using DeploymentResource = CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentResource;

namespace Octopus.Core.Features.Deployments.Mapping;

public static class DeploymentExtensionMethods
{
    public static DeploymentResource ToDeploymentResource(this Model.Projects.Deployment source)
    {
        // Read once so that LastModifiedBy and LastModifiedOn can be set inside the initializer
        // below.
        var metadata = source.GetMetadata<Model.Projects.Deployment>();

        // Priority and DebugMode are carried over by their enum names, so renaming an enum member
        // changes the value clients see. A null SpecificTargetTagIds becomes an empty collection.
        var resource = new DeploymentResource
        {
            Id = source.Id,
            SpaceId = source.SpaceId,
            ReleaseId = source.ReleaseId,
            ChannelId = source.ChannelId,
            DeploymentProcessId = source.DeploymentProcessId,
            ChangesMarkdown = source.ChangesMarkdown,
            EnvironmentId = source.EnvironmentId,
            TenantId = source.TenantId,
            ForcePackageDownload = source.ForcePackageDownload,
            ForcePackageRedeployment = source.ForcePackageRedeployment,
            Priority = new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.PriorityModeValue(source.Priority.ToString()),
            DebugMode = new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue.DebugModeValue(source.DebugMode.ToString()),
            SkipActions = new ReferenceCollection(source.SkipActions),
            SpecificMachineIds = new ReferenceCollection(source.SpecificMachineIds),
            ExcludedMachineIds = new ReferenceCollection(source.ExcludedMachineIds),
            SpecificTargetTagIds = new ReferenceCollection<CalvaDor.MessageContracts.Features.DeploymentTargetTag.DeploymentTargetTagId>(source.SpecificTargetTagIds ?? []),
            ManifestVariableSetId = source.ManifestVariableSetId,
            TaskId = source.TaskId.ToServerTaskId(),
            ProjectId = source.ProjectId,
            UseGuidedFailure = source.UseGuidedFailure,
            Comments = source.Comments,
            Name = source.Name,
            Created = source.Created,
            DeployedBy = source.DeployedBy,
            DeployedById = source.DeployedById,
            FailureEncountered = source.FailureEncountered,
            FailTargetDiscovery = source.FailTargetDiscovery,
            DeployedToMachineIds = new ReferenceCollection(source.DeployedToMachineIds),
            ExecutionPlanLogContext = source.ExecutionPlanLogContext,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };

        // Changes and the retention period are assigned only when present, so a null source value
        // leaves the resource's own default in place.
        if (source.Changes is not null)
        {
            resource.Changes = source.Changes
                .Select(c => c.ToReleaseChangesResource())
                .ToList();
        }

        // Rebuilt as a contract RetentionPeriod from its strategy, quantity and unit, so the
        // domain object is not placed on the resource.
        if (source.TentacleRetentionPeriod is not null)
        {
            resource.TentacleRetentionPeriod = new RetentionPeriod(
                source.TentacleRetentionPeriod.Strategy,
                source.TentacleRetentionPeriod.QuantityToKeep,
                source.TentacleRetentionPeriod.Unit);
        }

        // Runs last because the links read ids that are already final on the source.
        AddLinks(resource, source);
        return resource;
    }

    private static void AddLinks(DeploymentResource target, Model.Projects.Deployment source)
    {
        var apiRoutes = Route.Api.ForSpace(source.SpaceId);

        // The self link is assigned first, which replaces any earlier collection and gives the
        // chained Add calls below something to extend.
        target.Links = LinkCollection.Self(UrlTemplate.Resolve(apiRoutes.Deployments.Get, new { id = source.Id }));
        // Most links use space-scoped API routes. Task uses the mixed API scope, and Web points at
        // the web UI route. Artifacts and Interruptions are index routes filtered by the
        // deployment id through the regarding parameter. Project resolves a path built from the
        // project id and takes no template values.
        target.Links
            .Add("Release", UrlTemplate.Resolve(apiRoutes.Releases.Get, new { id = source.ReleaseId }))
            .Add("Environment", UrlTemplate.Resolve(apiRoutes.Environments.Get, new { id = source.EnvironmentId }))
            .Add("Project", UrlTemplate.Resolve(apiRoutes.ForProject(source.ProjectId.ToProjectPath()).Get, new { }))
            .Add("Task", UrlTemplate.Resolve(Route.Api.ForMixed().Tasks.Get, new { id = source.TaskId }))
            .Add("Web", UrlTemplate.Resolve(Route.Web.ForSpace(source.SpaceId).Deployments.Show, new { id = source.Id }))
            .Add("Artifacts", UrlTemplate.Resolve(apiRoutes.Artifacts.Index, new { regarding = source.Id }))
            .Add("Interruptions", UrlTemplate.Resolve(apiRoutes.Interruptions.Index, new { regarding = source.Id }))
            .Add("DeploymentProcess", UrlTemplate.Resolve(apiRoutes.DeploymentProcesses.GetSnapshot, new { id = source.DeploymentProcessId }));

        // The Variables link is added only when a manifest variable set id exists, so clients must
        // not assume this link is present.
        if (!string.IsNullOrEmpty(source.ManifestVariableSetId))
        {
            target.Links.Add("Variables", UrlTemplate.Resolve(apiRoutes.Variables.Get, new { id = source.ManifestVariableSetId }));
        }
    }
}
