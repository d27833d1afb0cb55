/*
 * Decides how a failed execution is written to a task log. Cancellations are skipped, and all
 * other errors are written at fatal level.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks
{
    public class TaskFinalizationSubController
    {
        /// <summary>
        /// Returns false and writes nothing when the unpacked error is a cancellation. Otherwise it
        /// writes the error at fatal level and returns true.
        /// </summary>
        public static bool LogTaskException(ExecutionsV2.Model.KnownExecutionError exception, ITaskLog taskLog)
        {
            var unpackedFromContainers = exception.UnpackFromContainers();

            // NB - we do NOT want to log this as a fatal error
            if (unpackedFromContainers.ErrorType.IsOperationCanceledException()
                || unpackedFromContainers.ErrorType == Octopus.Common.MessageContracts.ServiceBus.KnownExecutionErrorType.TaskCancelled)
            {
                return false;
            }

            // This check reads the outer exception's ErrorType, not the unpacked one. User
            // cancellations and disabled health checks are still written through Fatal, but
            // PrettyPrint is passed false.
            var isFatal =
                !(exception.ErrorType == Octopus.Common.MessageContracts.ServiceBus.KnownExecutionErrorType.UserCancelled
                    || exception.ErrorType == Octopus.Common.MessageContracts.ServiceBus.KnownExecutionErrorType.HealthCheckDisabled);

            taskLog.Fatal(unpackedFromContainers.PrettyPrint(isFatal));

            return true;
        }
    }
}
