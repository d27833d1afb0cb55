/*
 * Maps a stored runbook process to the V1 API resource. It copies identity, version and ownership
 * fields and takes the last-modified time and user from the record's metadata. Each V1 step is
 * converted through the injected step creator. It then builds links for the process itself, its
 * project and its owning runbook. All links are resolved against routes rooted at the project path
 * derived from the process's ProjectId within its space.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.Mapping;

internal class CreateRunbookProcessResourceFromRunbookProcess : ICreateRunbookProcessResourceFromRunbookProcess
{
    readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

    public CreateRunbookProcessResourceFromRunbookProcess(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
    {
        this.stepResourceCreator = stepResourceCreator;
    }

    public RunbookProcessResource Create(RunbookProcess source)
    {
        // Last-modified values come from the record's metadata rather than from properties on the
        // process.
        var metadata = source.GetMetadata();
        var destination = new RunbookProcessResource
        {
            Id = source.Id.ToLegacyStringId(),
            Version = source.Version,
            SpaceId = source.SpaceId,
            ProjectId = source.ProjectId,
            RunbookId = source.RunbookId,
            LastModifiedOn = metadata.LastModifiedOn,
            LastModifiedBy = metadata.LastModifiedBy,
        };

        // Only steps returned by GetV1Steps are mapped. The Select is lazy, so each step is
        // converted when ReplaceAll enumerates it.
        var anyStepResourcesCreatedFromStepsInTheSource = source.GetV1Steps().Select(s => stepResourceCreator.Create(s));
        destination.Steps.ReplaceAll(anyStepResourcesCreatedFromStepsInTheSource);

        // The project path, not the raw id, selects the project routes that every link below is
        // built from.
        var projectPath = source.ProjectId.ToProjectPath();
        var projectRoutes = Route.Api.ForSpace(source.SpaceId).ForProject(projectPath);

        // Self and RunbookSnapshotTemplate substitute the process Id, and the three Owner links
        // substitute OwnerId. Project uses its route without an id. The two snapshot-template
        // links use ResolvePartial, and the others use Resolve.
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
