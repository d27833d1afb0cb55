/*
 * Picks display wording for whoever will run a step or action, depending on whether the worker
 * leaser would choose the built-in worker. Each method resolves a worker leaser factory in its own
 * unit of work and uses the execution's operation cancellation token. The step method looks only
 * at the first action's pool and returns a bare noun. The action method asks a leaser scoped to
 * the deployment target and returns the name with an article ("the" or "a"), for use inside a
 * sentence.
 */
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class WorkerNameResolver : IWorkerNameResolver
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public WorkerNameResolver(
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<string> WorkerNameForStep(PlannedStep step, IExecutionCancellation executionCancellation)
    {
        // Only the first action's pool is checked. When Actions is null or empty, action is null
        // and a null pool id is passed on despite the null-forgiving operator.
        var action = step.Actions?.FirstOrDefault();
        return await unitOfWorkExecutor.Execute<IWorkerLeaserFactory, string>(async (leaserFactory, ct) =>
        {
            return await leaserFactory.WouldLeaseBuiltInWorkerForPoolId(action?.WorkerPoolId!, ct)
                ? "CalvaDor"
                : "Worker";
        }, executionCancellation.OperationCancellationToken, nameof(this.WorkerNameForStep));
    }

    public async Task<string> WorkerNameForActionAndTarget(PlannedAction action, ExecutionsDeploymentTarget targetContext, IExecutionCancellation executionCancellation)
    {
        return await unitOfWorkExecutor.Execute<IWorkerLeaserFactory, string>(async (leaserFactory, ct) =>
        {
            // Unlike the step method, the leaser is chosen for the pool together with the target
            // context, so the same pool can give different answers for different targets. A null
            // action gives a null pool id.
            var leaser = await leaserFactory.GetLeaserForPool(action?.WorkerPoolId, targetContext, ct);
            return await leaser.WouldLeaseBuiltInWorker(ct)
                ? "the CalvaDor"
                : "a Worker";
        }, executionCancellation.OperationCancellationToken, nameof(this.WorkerNameForActionAndTarget));
    }
}
