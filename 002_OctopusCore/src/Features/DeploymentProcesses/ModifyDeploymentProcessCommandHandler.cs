/*
 * Adapts the older database and Git "modify deployment process" commands to their V2 forms. Each
 * Handle copies the command's metadata and steps into a V2 message and sends it through the
 * mediator. It then rebuilds the older DeploymentProcessResource shape from the V2 process in the
 * reply. Returned steps that are ProcessTemplateUsageResource go through ProcessStepMapper, and
 * every other step is cast to DeploymentStepResource. The two Handle methods differ only in their
 * message types and in the Git command carrying a GitRef, and the mediator is the only state they
 * share.
 */
using System.Linq;
using Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses
{
    public class ModifyDeploymentProcessCommandHandler : IHandleCommand<ModifyDeploymentProcessInDatabaseCommand, ModifyDeploymentProcessInDatabaseResponse>, IHandleCommand<ModifyDeploymentProcessInGitCommand, ModifyDeploymentProcessInGitResponse>
    {
        /// <summary>
        /// The only dependency; every modification is delegated through it, so this class holds no
        /// per-request state.
        /// </summary>
        readonly IMediator mediator;

        public ModifyDeploymentProcessCommandHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async System.Threading.Tasks.Task<ModifyDeploymentProcessInDatabaseResponse> Handle(ModifyDeploymentProcessInDatabaseCommand command, System.Threading.CancellationToken cancellationToken)
        {
            // The steps argument is null here and the list is filled by Add below, which relies on
            // message.Steps already being a non-null collection after construction.
            var message = new ModifyDeploymentProcessInDatabaseCommandV2(command.SpaceId, command.ProjectId, command.Version, null)
            {
                LastSnapshotId = command.LastSnapshotId,
                ChangeDescription = command.ChangeDescription
            };
            foreach (var step in command.Steps)
            {
                message.Steps.Add(step);
            }

            // Exceptions raised while the V2 message is handled are not caught here, so they reach
            // the caller unchanged.
            var ret = await mediator.Do<ModifyDeploymentProcessInDatabaseCommandV2, ModifyDeploymentProcessInDatabaseResponseV2>(message, cancellationToken);

            // A step that is neither a ProcessTemplateUsageResource nor a DeploymentStepResource
            // makes the cast throw InvalidCastException, and no response is built.
            var returnedSteps = ret.DeploymentProcess.Steps
                .Select(step => step is Core.Features.Projects.MessageContracts.ProcessTemplateUsageResource processTemplateUsageResource
                    ? Octopus.Core.Model.Projects.ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateUsageResource)
                    : (DeploymentStepResource)step)
                .ToList();

            // Only the listed fields are carried across from the V2 process; steps are added
            // separately below in their converted order.
            var processToReturn = new DeploymentProcessResource
            {
                Id = ret.DeploymentProcess.Id,
                SpaceId = ret.DeploymentProcess.SpaceId!,
                ProjectId = ret.DeploymentProcess.ProjectId!,
                Version = ret.DeploymentProcess.Version,
                LastSnapshotId = ret.DeploymentProcess.LastSnapshotId,
                Links = ret.DeploymentProcess.Links,
                LastModifiedOn = ret.DeploymentProcess.LastModifiedOn,
                LastModifiedBy = ret.DeploymentProcess.LastModifiedBy
            };

            foreach (var step in returnedSteps)
            {
                processToReturn.Steps.Add(step);
            }

            return new ModifyDeploymentProcessInDatabaseResponse(processToReturn);
        }

        //Call the v2 handler
        public async System.Threading.Tasks.Task<ModifyDeploymentProcessInGitResponse> Handle(ModifyDeploymentProcessInGitCommand command, System.Threading.CancellationToken cancellationToken)
        {
            // Unlike the database path, the steps go straight into the constructor; Cast throws as
            // soon as an element is not a ProcessElementResource, before anything is sent.
            var message = new ModifyDeploymentProcessInGitCommandV2(command.SpaceId, command.ProjectId, command.Version, command.Steps.Cast<CalvaDor.MessageContracts.ProcessElementResource>().ToList(), command.GitRef)
            {
                LastSnapshotId = command.LastSnapshotId,
                ChangeDescription = command.ChangeDescription
            };

            // The reply is converted exactly as in the database Handle, so changes to the mapping
            // need to be made in both places.
            var ret = await mediator.Do<ModifyDeploymentProcessInGitCommandV2, ModifyDeploymentProcessInGitResponseV2>(message, cancellationToken);

            var returnedSteps = ret.DeploymentProcess.Steps
                .Select(step => step is Core.Features.Projects.MessageContracts.ProcessTemplateUsageResource processTemplateUsageResource
                    ? Octopus.Core.Model.Projects.ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateUsageResource)
                    : (DeploymentStepResource)step)
                .ToList();

            var processToReturn = new DeploymentProcessResource
            {
                Id = ret.DeploymentProcess.Id,
                SpaceId = ret.DeploymentProcess.SpaceId!,
                ProjectId = ret.DeploymentProcess.ProjectId!,
                Version = ret.DeploymentProcess.Version,
                LastSnapshotId = ret.DeploymentProcess.LastSnapshotId,
                Links = ret.DeploymentProcess.Links,
                LastModifiedOn = ret.DeploymentProcess.LastModifiedOn,
                LastModifiedBy = ret.DeploymentProcess.LastModifiedBy
            };

            foreach (var step in returnedSteps)
            {
                processToReturn.Steps.Add(step);
            }

            // The response wraps the rebuilt resource, which holds the V2 handler's saved state
            // rather than the incoming steps.
            return new ModifyDeploymentProcessInGitResponse(processToReturn);
        }
    }
}
