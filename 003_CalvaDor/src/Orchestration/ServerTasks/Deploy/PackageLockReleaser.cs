/*
 * Releases a package lock on a deployment target by dispatching an ad hoc Calamari
 * "release-package-lock" command for a given task id. TryReleasePackageLock wraps the private
 * dispatch path and turns any failure, including cancellation, into a logged error and a false
 * result instead of an exception.
 */
using System;
using System.Threading;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Shared.Util;

using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class PackageLockReleaser : IPackageLockReleaser
    {
        readonly IAdHocActionDispatcher adHocActionDispatcher;

        public PackageLockReleaser(IAdHocActionDispatcher adHocActionDispatcher)
        {
            this.adHocActionDispatcher = adHocActionDispatcher;
        }

        /// <summary>
        /// Logs the intent, builds a command builder whose callback produces the Calamari command,
        /// and awaits its dispatch; exceptions from the dispatcher propagate to the caller.
        /// </summary>
        async Task ReleasePackageLock(ExecutionsMachine machine,
                                      string taskId,
                                      ITaskLog taskLog,
                                      CancellationToken cancellationToken)
        {
            taskLog.Info($"Releasing package lock for {machine.Name}.");

            var archiveHandler = new ActionHandlerCommandBuilder((context =>
            {
                // Exclusive isolation under the package retention isolation name puts this command
                // in the same isolation scope used by package retention on that target.
                return context.CalamariCommand(CalamariFlavours.CalamariStandard, "release-package-lock")
                              .WithArgument("taskId", taskId)
                              .WithIsolation(Server.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ExecutionIsolation.Exclusive)
                              .WithIsolationName(PackageRetentionRunner.PackageRetentionIsolationName);
            }));

            await adHocActionDispatcher.Dispatch(machine, archiveHandler, taskLog, cancellationToken);
        }

        /// <summary>
        /// Returns true only when the dispatch completes without throwing.
        /// </summary>
        public async Task<bool> TryReleasePackageLock(ExecutionsMachine machine,
                                                      string taskId,
                                                      ITaskLog taskLog,
                                                      CancellationToken cancellationToken)
        {
            try
            {
                await ReleasePackageLock(machine, taskId, taskLog, cancellationToken);
            }
            catch (OperationCanceledException e)
            {
                // Cancellation logs only the unpacked message rather than the whole exception, and
                // it still yields false instead of being rethrown.
                var error = e.UnpackFromContainers().Message;
                taskLog.Error($"Failed to release package lock for {machine.Name} - ErrorMessage: {error}");
                return false;
            }
            catch (Exception e)
            {
                taskLog.Error(e, $"Failed to release package lock for {machine.Name}");
                return false;
            }

            return true;
        }
    }
}
