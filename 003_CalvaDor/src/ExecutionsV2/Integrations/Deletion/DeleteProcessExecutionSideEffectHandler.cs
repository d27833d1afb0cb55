/*
 * Deletes a process execution by running a SQL script embedded in the assembly. The script's id
 * parameter is bound to the message's ProcessExecutionId value. The script is read from resources
 * on every message. Success is logged. A failure is logged with the id and then rethrown to the
 * message pipeline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Infrastructure.ServiceBus;
using Serilog;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Deletion
{
    [Endpoint("ExecutionsEndpoint")]
    public class DeleteProcessExecutionSideEffectHandler : IHandleSideEffect<MessageContracts.ServiceBus.DeleteProcessExecutionSideEffect>
    {
        readonly ILogger logger;
        /// <summary>
        /// The embedded script must reference the id under this exact parameter name.
        /// </summary>
        public const string ProcessExecutionIdParameter = "@processExecutionId"; 
        private readonly IRawSqlQueryExecutor rawSqlQueryExecutor;

        public DeleteProcessExecutionSideEffectHandler(IRawSqlQueryExecutor rawSqlQueryExecutor, ILogger logger)
        {
            this.logger = logger;
            this.rawSqlQueryExecutor = rawSqlQueryExecutor;
        }

        public async Task Handle(MessageContracts.ServiceBus.DeleteProcessExecutionSideEffect message, IMessageHandlerContext context)
        {
            var processExecutionId = message.ProcessExecutionId;
            try
            {
                // Not cached: each message rereads the resource, and a missing resource throws
                // here and goes through the logging catch below.
                var deletionScript = LoadDeletionScript();
                var parameters = new Dictionary<string, object>
                {
                    { ProcessExecutionIdParameter, processExecutionId.Value }
                };
                // Passes the message's cancellation token, so a cancelled handler stops the script
                // and lands in the catch.
                await rawSqlQueryExecutor.ExecuteNonQueryAsync(deletionScript, context.CancellationToken, parameters);
                logger.Information("Deleted process execution {ProcessExecutionId}", processExecutionId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to delete process execution {ProcessExecutionId}", processExecutionId);
                // Rethrown after logging, so the failure still reaches the message pipeline rather
                // than being swallowed.
                throw;
            }
        }

        private string LoadDeletionScript()
        {
            // Uses the runtime type's namespace, e.g. CalvaDor.ExecutionsV2.Integrations.Deletion
            // gives
            // CalvaDor.ExecutionsV2.Integrations.Deletion.DeleteProcessExecution.approved.txt; a
            // subclass in another namespace or assembly would look for a different name.
            var resourceName = GetType().Namespace + ".DeleteProcessExecution.approved.txt";
            using (Stream s = GetType().Assembly.GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream returns null when the name is not embedded, which is
                // turned into an explicit exception.
                if (s == null)
                {
                    throw new InvalidOperationException("Could not find embedded resource '" + resourceName + "'");
                }
                using (StreamReader sr = new StreamReader(s))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
