/*
 * Deletes one process execution's data by running a SQL script embedded in the assembly, with the
 * execution id bound as a parameter. The script is read from the resource on every message and
 * executed as a single non-query, and success is logged. Failures are logged and rethrown so the
 * message itself fails, and no event is published either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using ILogger = Serilog.ILogger;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.ExecutionsV2.Integrations.Deletion;

[Endpoint("ExecutionsEndpoint")]
public class DeleteProcessExecution : IHandleSideEffect<DeleteProcessExecutionSideEffect>
{
    /// <summary>
    /// The embedded SQL has to use this exact parameter name, because this is the only key bound
    /// when the script runs.
    /// </summary>
    public const string ProcessExecutionIdParameter = "@processExecutionId";

    readonly IRawSqlQueryExecutor rawSqlQueryExecutor;
    readonly ILogger log;

    public DeleteProcessExecution(IRawSqlQueryExecutor rawSqlQueryExecutor, ILogger logger)
    {
        log = logger;
        this.rawSqlQueryExecutor = rawSqlQueryExecutor;
    }

    public async Task Handle(DeleteProcessExecutionSideEffect message, IMessageHandlerContext context)
    {
        var processExecutionId = message.ProcessExecutionId;
        try
        {
            var script = LoadDeletionScript();
            var parameters = new Dictionary<string, object>
            {
                [ProcessExecutionIdParameter] = processExecutionId.Value
            };
            await rawSqlQueryExecutor.ExecuteNonQueryAsync(
                script, 
                context.CancellationToken,
                commandParameters: parameters);

            log.Information("Deleted process execution {ProcessExecutionId}", processExecutionId);
        }
        catch (Exception e)
        {
            // Rethrowing after logging hands the failure back to the message pipeline; a missing
            // resource from LoadDeletionScript also ends up here.
            log.Error(e ,"Failed to delete process execution {ProcessExecutionId}", processExecutionId);
            throw;
        }
    }

    string LoadDeletionScript()
    {
        // Built from the runtime type's namespace, for example
        // CalvaDor.ExecutionsV2.Integrations.Deletion.DeleteProcessExecution.approved.txt, so the
        // script must be embedded under exactly that name.
        var resourceName = GetType().Namespace + ".DeleteProcessExecution.approved.txt";
        using var stream = GetType().GetTypeInfo().Assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            throw new InvalidOperationException($"Could not find embedded resource '{resourceName}'");
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
