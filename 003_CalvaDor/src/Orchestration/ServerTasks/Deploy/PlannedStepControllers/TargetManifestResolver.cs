/*
 * Resolves the target manifest for an action command and a deployment target. A tag tester factory
 * is taken from a unit of work and passed, together with the task log and target, to the command's
 * own manifest builder.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class TargetManifestResolver : ITargetManifestResolver
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public TargetManifestResolver(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<TargetManifest> ResolveForActionCommandAndTarget(ActionCommand actionCommand, ExecutionsDeploymentTarget targetContext, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<TagTesterFactory, TargetManifest>(async (tagTestFactory, _) =>
            {
                // Lets a synchronous manifest build sit inside the async delegate that Execute
                // requires.
                await Task.CompletedTask;
                return actionCommand.GetTargetManifest(tagTestFactory, taskLog, targetContext);
            }, cancellationToken, nameof(ResolveForActionCommandAndTarget));
        }
    }
}
