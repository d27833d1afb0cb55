/*
 * Declares async creation of runbook runs, either top-level or as a child of an existing server
 * task. Both calls take a query executor, the run, its runbook, the user, a queue time with an
 * optional expiry, extra variables, a prompted variable value provider and a scheduled flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Variables;

namespace Octopus.Core.Features.Runbooks;

public interface IRunbookRunFactory
{
    Task CreateRunbookRun(
        IOctopusQueryExecutor queryExecutor,
        RunbookRun runbookRun,
        RunbookIdentifier runbookId,
        User user,
        System.DateTimeOffset queueTime,
        System.DateTimeOffset? queueTimeExpiry,
        IEnumerable<VariableDeclaration> additionalVariables,
        IPromptedVariableValueProvider promptedVariableValueProvider,
        bool isScheduledRunbookRun,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same inputs as CreateRunbookRun, with the parent server task id added first.
    /// </summary>
    Task CreateChildRunbookRun(
        ServerTaskId parentServerTaskId,
        IOctopusQueryExecutor queryExecutor,
        RunbookRun runbookRun,
        RunbookIdentifier runbookId,
        User user,
        System.DateTimeOffset queueTime,
        System.DateTimeOffset? queueTimeExpiry,
        IEnumerable<VariableDeclaration> additionalVariables,
        IPromptedVariableValueProvider promptedVariableValueProvider,
        bool isScheduledRunbookRu,
        CancellationToken cancellationToken);
}
