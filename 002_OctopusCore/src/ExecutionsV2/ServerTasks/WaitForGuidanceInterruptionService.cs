/*
 * Waits for a guidance interruption to be answered, then returns its outcome. Every two seconds it
 * loads the interruption inside its own unit of work. A pending interruption yields null, so the
 * loop goes on. Once it is answered, each guidance response is written to the task log and the
 * outcome ends the loop. The loop has no attempt limit and stops only on an answer or
 * cancellation, either of which throws from the delay or from the explicit check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.ServerTasks
{
    public class WaitForGuidanceInterruptionService
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public WaitForGuidanceInterruptionService(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<GuidanceOutcome> PollUntilInterruptionCompleted(string interruptionId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            GuidanceOutcome? result;
            do
            {
                // The delay comes before each check, so even an interruption that is already
                // answered returns after two seconds at the earliest.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Each poll runs in a fresh unit of work, so every read sees the interruption's
                // latest stored state.
                result =
                    await unitOfWorkExecutor.Execute<IDocumentStore<Interruption, string>, GuidanceOutcome?>(
                        async (interruptionDocumentStore, ct) =>
                        {
                            var interruption = await interruptionDocumentStore.GetAsync(interruptionId, ct);
                            if (interruption.IsPending)
                            {
                                // Null means still waiting; the do-while condition sends control
                                // back to the delay.
                                return null;
                            }

                            var (outcome, responses) = interruption.GetGuidance();

                            // Responses are logged once, on the poll that finds the interruption
                            // answered.
                            foreach (var response in responses)
                            {
                                taskLog.Info(response);
                            }

                            return outcome;
                        },
                        cancellationToken,
                        nameof(PollUntilInterruptionCompleted));
            } while (result is null);

            return result.Value;
        }
    }
}
