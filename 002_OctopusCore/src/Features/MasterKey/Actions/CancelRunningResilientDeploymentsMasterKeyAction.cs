using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Execution.Timeouts;
using CalvaDor.Extensibility.MasterKey;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class CancelRunningResilientDeploymentsMasterKeyAction : IMasterKeyAction
{
    readonly IMasterKeyTransactionProvider transactionProvider;
    readonly ILogger logger;

    public CancelRunningResilientDeploymentsMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, ILogger logger)
    {
        this.transactionProvider = transactionProvider;
        this.logger = logger;
    }

    /// <summary>
    /// Reset and rotate do the same thing here, because either way running deployments hold values
    /// under the old key.
    /// </summary>
    public async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
    {
        return await MarkRunningResilientDeploymentsForCancellation(cancellationToken);
    }

    public async Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken)
    {
        return await MarkRunningResilientDeploymentsForCancellation(cancellationToken);
    }

    /// <summary>
    /// Sql filter:
    /// - Is a Deployment task or a Profiling Persist task
    /// - Is queued or executing
    /// - Is Never Close To Execution task
    /// - Is Resilient towards deployments.
    /// </summary>
    async Task<IEnumerable<ServerTask>> GetRunningResilientDeployments(IRawRelationalTransaction transaction, CancellationToken cancellationToken)
    {
        const string deploymentTask = "Deploy";
        const string profilePersistTask = "ProfilePersist";
        const int queuedState = (int)ServerTaskState.Queued;
        // Compared as text because the ->> operator returns the JSON value as a string.
        var isNeverCloseToExecutionState = ((int)PickupWindowHealthState.IsNeverCloseToExecution).ToString();
        const string restartableResilience = "RestartableResilience";

        var sql =
            $@"select {ServerTasksSqlFields.TableName} from {ServerTasksSqlFields.TableName}
                where ({ServerTasksSqlFields.TableName}.Json ->> 'Description' like '{deploymentTask}%'
                or {ServerTasksSqlFields.TableName}.Json ->> 'Description' like '{profilePersistTask}%')
                and {ServerTasksSqlFields.TableName}.State in ({queuedState}, {(int)ServerTaskState.Executing})
                and {ServerTasksSqlFields.TableName}.Json -> 'ServerHealthStats' ->> 'PickupWindowHealthState' = '{isNeverCloseToExecutionState}'
                and {ServerTasksSqlFields.TableName}.Json ->> 'ResilienceStrategy' = '{restartableResilience}'";

        // The query only selects rows; the status change happens in memory and is written by
        // Update in the caller's transaction.
        return await transaction.QueryFromSql<ServerTask>(FormattableStringFactory.Create(sql)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Mark tasks for cancellation, so that they get cancelled when the heartbeat eventually comes back.
    /// Resilient deployments are difficult, there are complex race conditions with both client and server sides,
    /// attempting to shoehorn this into the ExecutionsV2Calamari code seems especially difficult.
    /// So instead, simply mark ServerTasks for cancellation, they are eventually cancelled via <see cref="ServerHeartbeatHandler"/>
    /// and then <see cref="NoLongerResilientResilienceTimeout"/>.
    /// The upside of this is that the deployment has a (effectively guaranteed) heartbeat this gets cancelled quickly,
    /// the downside this requires more db calls, than something more concrete. Ideally we could make this as simple an HTTP poll.
    /// </summary>
    async Task<MasterKeyActionResult> MarkRunningResilientDeploymentsForCancellation(CancellationToken cancellationToken)
    {
        logger.Information("Checking for resilient deployments that are currently running");
        logger.Information("If any are found, these deployments will be marked for cancellation");

        var transaction = transactionProvider.WriteTransaction;
        var resilientTasks = await GetRunningResilientDeployments(transaction, cancellationToken);
        var rotations = new List<IMasterKeyActionRotation>();

        foreach (var resilientTask in resilientTasks)
        {
            // Tasks are only flagged here; the cancellation itself happens when the next heartbeat
            // is handled.
            resilientTask.ResilientStatus = ResilientStatus.NoLongerResilient;
            rotations.Add(new MasterKeyActionRotation<ServerTask, string>(resilientTask));
            transaction.Update(resilientTask);
        }

        if (rotations.Count > 0)
        {
            logger.Information("Marking {Count} resilient deployment(s) for cancellation", rotations.Count);
        }

        // The result is reported under a private marker type, so it is counted apart from
        // ServerTask documents.
        var result = new MasterKeyActionResult(typeof(RunningResilientDeployment), rotations.Count);
        result.Rotations.AddRange(rotations);
        return result;
    }

    class RunningResilientDeployment;
}
