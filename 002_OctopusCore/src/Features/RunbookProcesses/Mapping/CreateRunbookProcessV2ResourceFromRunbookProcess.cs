/*
 * Maps a stored runbook process to the V2 API resource. It follows the same steps as the V1
 * mapper, with two differences. Version goes through the resource constructor. Steps come from the
 * ordered process elements, each converted by ToProcessElementResource with the shared step
 * creator. The link set and the project-path routing match the V1 mapper.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.RunbookProcesses.Mapping;

internal class CreateRunbookProcessV2ResourceFromRunbookProcess : ICreateRunbookProcessV2ResourceFromRunbookProcess
{
    readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

    public CreateRunbookProcessV2ResourceFromRunbookProcess(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
    {
        this.stepResourceCreator = stepResourceCreator;
    }

    public RunbookProcessV2Resource Create(RunbookProcess source)
    {
        // Last-modified time and user come from the record's metadata, as in the V1 mapper.
        var metadata = source.GetMetadata();
        var destination = new RunbookProcessV2Resource(source.Version)
        {
            Id = source.Id.ToLegacyStringId(),
            SpaceId = source.SpaceId,
            ProjectId = source.ProjectId,
            RunbookId = source.RunbookId,
            LastModifiedOn = metadata.LastModifiedOn,
            LastModifiedBy = metadata.LastModifiedBy,
        };

        // The elements keep the order GetOrderedProcessElements gives. The step creator is handed
        // to each element's conversion so that elements holding steps can map them.
        var mappedResources = source.GetOrderedProcessElements().Select(e => e.ToProcessElementResource(stepResourceCreator));
        destination.Steps.ReplaceAll(mappedResources);

        var projectPath = source.ProjectId.ToProjectPath();
        var projectRoutes = Route.Api.ForSpace(source.SpaceId).ForProject(projectPath);

        // Self and RunbookSnapshotTemplate use the process Id, and the Owner links use OwnerId.
        // The snapshot-template links use ResolvePartial, and the others use Resolve.
        destination.Links = LinkCollection.Self(UrlTemplate.Resolve(projectRoutes.RunbookProcesses.Get, new
            {
                id = source.Id
            }))
            .Add("Project", projectRoutes.Get)
            .Add("RunbookSnapshotTemplate", UrlTemplate.ResolvePartial(projectRoutes.RunbookProcesses.GetRunbookSnapshotTemplate, new
            {
                id = source.Id
            }))
            .Add("OwnerRunbook", UrlTemplate.Resolve(projectRoutes.Runbooks.Get, new
            {
                id = source.OwnerId
            }))
            .Add("OwnerRunbookSnapshotTemplate", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookSnapshotTemplate, new
            {
                id = source.OwnerId
            }))
            .Add("OwnerRunbookRunTemplate", UrlTemplate.Resolve(projectRoutes.Runbooks.GetRunbookRunTemplate, new
            {
                id = source.OwnerId
            }));

        return destination;
    }
}
