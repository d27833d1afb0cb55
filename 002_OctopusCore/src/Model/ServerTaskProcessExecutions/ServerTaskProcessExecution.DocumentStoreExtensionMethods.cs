/*
 * Adds lookups to a read-only ServerTaskProcessExecution store that find the execution belonging
 * to a server task or to a process execution id. Every query first goes through AsSystemRunner and
 * then asks for a single match with SingleOrDefaultAsync. The two Find overloads turn a missing
 * record into a DomainException that names the id searched for. FindOrDefault returns null instead
 * and leaves the choice to the caller.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Model.ServerTaskProcessExecutions
{
    public static class ServerTaskProcessExecutionDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Delegates to FindOrDefault and throws instead of returning null, so callers get a
        /// non-null result or an exception.
        /// </summary>
        public static async Task<ServerTaskProcessExecution> Find(this IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore, ServerTaskId serverTaskId, CancellationToken cancellationToken)
        {
            var serverTaskProcessExecution = await serverTaskProcessExecutionDocumentStore.FindOrDefault(serverTaskId, cancellationToken);
            if (serverTaskProcessExecution == null)
                throw new DomainException($"Could not find {nameof(ServerTaskProcessExecutionId)} for ServerTask: {serverTaskId}");

            return serverTaskProcessExecution;
        }

        public static async Task<ServerTaskProcessExecution?> FindOrDefault(this IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore, ServerTaskId serverTaskId, CancellationToken cancellationToken)
        {
            // Filters on ServerTaskId, treating it as identifying at most one execution.
            return await serverTaskProcessExecutionDocumentStore.AsSystemRunner().Query()
                .Where(e => e.ServerTaskId == serverTaskId)
                .SingleOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Same as the server-task lookup but keyed on ProcessExecutionId. It builds its own query
        /// rather than going through FindOrDefault.
        /// </summary>
        public static async Task<ServerTaskProcessExecution> Find(this IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore, ProcessExecutionId processExecutionId, CancellationToken ct)
        {
            var document = await serverTaskProcessExecutionDocumentStore.AsSystemRunner().Query()
                .Where(e => e.ProcessExecutionId == processExecutionId)
                .SingleOrDefaultAsync(ct);
            if (document == null)
                throw new DomainException($"Could not find {nameof(ServerTaskProcessExecutionId)} for {nameof(ProcessExecutionId)}: {processExecutionId}");
            return document;
        }
    }
}
