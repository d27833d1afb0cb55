using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Halibut.Diagnostics;
using Halibut.Exceptions;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

/// <summary>
/// This should be in the <see cref="RemoteEndpointFacadeLogDecorator"/>. However, the duplication is quite small
/// and it makes it easier to have this as a decorator for <see cref="IRemoteEndpointFacade"/>
/// </summary>
public class ErrorLoggingRemoteEndpointFacadeDecorator : IRemoteEndpointFacade, IDisposable, IRemoteEndpointFacadeDecorator
{
    private readonly IRemoteEndpointFacade inner;
    private readonly ILogger logger;
    private readonly string e2ETestsAdditionalContextWorkaround;

    public ErrorLoggingRemoteEndpointFacadeDecorator(IRemoteEndpointFacade inner, ILogger logger, string e2ETestsAdditionalContextWorkaround)
    {
        this.inner = inner;
        this.logger = logger;
        this.e2ETestsAdditionalContextWorkaround = e2ETestsAdditionalContextWorkaround;
    }

    public IRemoteEndpointFacade Inner => inner;

    /// <summary>
    /// Exceptions always propagate unchanged after logging. This wrapper only adds log lines and
    /// never swallows or replaces a failure.
    /// </summary>
    public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        try
        {
            return await inner.UploadFile(fileName, package, taskLog, cancellationToken);
        }
        catch (Exception exception)
        {
            // The classification is computed for every exception, but only the Halibut branches
            // below use it.
            var exceptionType = exception.IsNetworkError();

            // ServiceInvocationHalibutClientException has to be tested before its base
            // HalibutClientException, or the more specific branch would never run. The exception
            // object is left out here, so only the type is logged.
            if (exception is ServiceInvocationHalibutClientException)
            {
                // This was a Halibut error that happened on the server end and is not a communication error
                // This should be logged.
                logger.Warning("A Halibut error of type {ExceptionType} has occurred within tentacle when uploading a file.", exceptionType);
            }
            else if (exception is HalibutClientException)
            {
                // All Halibut exceptions should log here.
                logger.Warning(exception, "A Halibut error of type {ExceptionType} has occurred when uploading a file.", exceptionType);
            }
            // A bare throw keeps the original stack trace. Exceptions that are not from Halibut
            // are rethrown without any log line.
            throw;
        }
    }

    public async Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command, ITaskLog taskLog, IScriptOutputFilter scriptOutputFilter, CancellationToken cancellationToken)
    {
        try
        {
            return await inner.ExecuteCommand(command, taskLog, scriptOutputFilter, cancellationToken);
        }
        catch (Exception exception)
        {
            // Same classification and branch order as in UploadFile. In addition, the extra
            // context string is attached to both messages.
            var exceptionType = exception.IsNetworkError();

            if (exception is ServiceInvocationHalibutClientException)
            {
                // This was a Halibut error that happened on the server end and is not a communication error
                // This should be logged.
                logger.Warning("A Halibut error of type {ExceptionType} has occurred within tentacle when executing a script. {AdditionalContext}",
                    exceptionType, e2ETestsAdditionalContextWorkaround);
            }
            else if (exception is HalibutClientException)
            {
                // All Halibut exceptions should log here.
                logger.Warning(exception, "A Halibut error of type {ExceptionType} has occurred when executing a script. {AdditionalContext}",
                    exceptionType, e2ETestsAdditionalContextWorkaround);
            }
            throw;
        }
    }

    /// <summary>
    /// Disposing this decorator also disposes the wrapped facade, so the decorator owns the inner
    /// facade.
    /// </summary>
    public void Dispose()
    {
        inner.Dispose();
    }
}
