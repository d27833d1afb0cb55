/*
 * Serves the older runbook process edit commands by turning each one into its V2 command, sending
 * that through the mediator, and turning the V2 result back into the older response. The database
 * and Git paths map the same fields. Both convert returned process template usages into deployment
 * steps, so the old response carries only DeploymentStepResource entries.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Runbooks
{
    public class ModifyRunbookProcessCommandHandler : IHandleCommand<ModifyRunbookProcessInDatabaseCommand, ModifyRunbookProcessInDatabaseResponse>,
    IHandleCommand<ModifyRunbookProcessInGitCommand, ModifyRunbookProcessInGitResponse>
    {
        readonly IMediator mediator;

        public ModifyRunbookProcessCommandHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<ModifyRunbookProcessInDatabaseResponse> Handle(ModifyRunbookProcessInDatabaseCommand command, CancellationToken cancellationToken)
        {
            // Fields are copied one to one; the steps are added to the V2 command's Steps
            // collection below rather than assigned.
            var mappedCommand = new ModifyRunbookProcessInDatabaseCommandV2
            {
                Id = command.Id,
                SpaceId = command.SpaceId,
                ProjectId = command.ProjectId,
                RunbookId = command.RunbookId,
                Version = command.Version,
                LastSnapshotId = command.LastSnapshotId
            };
            foreach (var step in command.Steps)
            {
                mappedCommand.Steps.Add(step);
            }

            // The change itself is carried out by whichever handler the mediator routes the V2
            // command to; this method only adapts its input and output.
            var result = await mediator.Do<ModifyRunbookProcessInDatabaseCommandV2, ModifyRunbookProcessInDatabaseResponseV2>(mappedCommand, cancellationToken);
            // ProcessStepMapper converts template usage steps; any other step is cast to
            // DeploymentStepResource, which throws InvalidCastException if the V2 result holds
            // another process element type.
            var mappedSteps = result.Resource.Steps.Select(step =>
                step is ProcessTemplateUsageResource templateUsageResource ? ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(templateUsageResource) : (DeploymentStepResource)step).ToList();

            // Builds the old-style resource from the V2 result's metadata, then adds the mapped
            // steps in the order they were returned.
            var resource = new RunbookProcessResource()
            {
                Id = result.Resource.Id,
                SpaceId = result.Resource.SpaceId,
                ProjectId = result.Resource.ProjectId,
                RunbookId = result.Resource.RunbookId,
                Version = result.Resource.Version,
                LastSnapshotId = result.Resource.LastSnapshotId,
                Links = result.Resource.Links,
                LastModifiedOn = result.Resource.LastModifiedOn,
                LastModifiedBy = result.Resource.LastModifiedBy
            };

            foreach(var mappedStep in mappedSteps)
            {
                resource.Steps.Add(mappedStep);
            }

            return new ModifyRunbookProcessInDatabaseResponse(resource);
        }

        public async Task<ModifyRunbookProcessInGitResponse> Handle(ModifyRunbookProcessInGitCommand command, CancellationToken cancellationToken)
        {
            // Steps go into the constructor as a list of ProcessElementResource, together with the
            // GitRef, while ChangeDescription, RunbookId and LastSnapshotId are set as properties.
            var mappedCommand = new ModifyRunbookProcessInGitCommandV2(command.Id,
                command.SpaceId,
                command.ProjectId,
                command.Version,
                command.Steps.Cast<ProcessElementResource>().ToList(),
                command.GitRef)
            {
                ChangeDescription = command.ChangeDescription,
                RunbookId = command.RunbookId,
                LastSnapshotId = command.LastSnapshotId
            };

            var result = await mediator.Do<ModifyRunbookProcessInGitCommandV2, ModifyRunbookProcessInGitResponseV2>(mappedCommand, cancellationToken);
            // Uses the same conversion as the database path: template usages become deployment
            // steps and the rest are cast before the result is rebuilt as a
            // RunbookProcessResource.
            var mappedSteps = result.Resource.Steps.Select(step =>
                step is ProcessTemplateUsageResource templateUsageResource ? ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(templateUsageResource) : (DeploymentStepResource)step).ToList();

            var resource = new RunbookProcessResource()
            {
                Id = result.Resource.Id,
                SpaceId = result.Resource.SpaceId,
                ProjectId = result.Resource.ProjectId,
                RunbookId = result.Resource.RunbookId,
                Version = result.Resource.Version,
                LastSnapshotId = result.Resource.LastSnapshotId,
                Links = result.Resource.Links,
                LastModifiedOn = result.Resource.LastModifiedOn,
                LastModifiedBy = result.Resource.LastModifiedBy
            };

            foreach (var mappedStep in mappedSteps)
            {
                resource.Steps.Add(mappedStep);
            }

            return new ModifyRunbookProcessInGitResponse(resource);
        }
    }
}
