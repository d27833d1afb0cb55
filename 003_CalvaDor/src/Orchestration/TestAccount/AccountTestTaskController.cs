/*
 * Runs the obsolete TestAccount server task inside a unit of work. It loads the space account
 * named by the task arguments, logs its type, and hands verification to the mediator as a
 * TestAccountBffCommand for that account's space. The two log lines bracket the command, so the
 * closing line appears only when the command returns without throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.TestAccount
{
    [Obsolete("Use TestAccountBffCommand instead")]
    [TaskController("TestAccount", typeof(AccountTestTaskArguments))]
    public class AccountTestTaskController : ITaskController
    {
        readonly AccountTestTaskArguments arguments;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ITaskLog taskLog;

        public AccountTestTaskController(AccountTestTaskArguments arguments,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog)
        {
            this.arguments = arguments;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute(
                async (IReadOnlyDocumentStore<SpaceAccount, string> accountStore, IMediator mediator, CancellationToken ct1) =>
                {
                    // The store and mediator come from the unit-of-work executor, and the calls
                    // inside use its token ct1 rather than the outer one.
                    var account = await accountStore.GetAsync(arguments.AccountId, ct1);
                    taskLog.Info($"Verifying account type {account.Details.AccountType}");
                    // The raw string id is converted with ToAccountId for the command.
                    await mediator.Do(new TestAccountBffCommand(account.SpaceId, arguments.AccountId.ToAccountId()),
                        ct1);
                    taskLog.Info($"Account type {account.Details.AccountType} verified");
                }, cancellationToken, "AccountTestTaskController.Execute");
        }
    }
}
