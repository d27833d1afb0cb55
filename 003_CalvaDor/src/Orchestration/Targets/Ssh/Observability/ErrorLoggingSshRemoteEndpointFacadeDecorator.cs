/*
 * Decorates an endpoint facade so that SSH communication failures from uploads and script runs are
 * logged as warnings before they propagate. Every exception is rethrown unchanged, and other
 * exception types pass through without being logged. Dispose is forwarded to the inner facade.
 */
using Halibut;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Ssh.Observability;

public class ErrorLoggingSshRemoteEndpointFacadeDecorator : IRemoteEndpointFacade
{
    readonly IRemoteEndpointFacade inner;
    readonly ILogger logger;

    public ErrorLoggingSshRemoteEndpointFacadeDecorator(IRemoteEndpointFacade inner, ILogger logger)
    {
        this.inner = inner;
        this.logger = logger;
    }

    public async Task<UploadResult> UploadFile(string fileName,
        DataStream package,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        try
        {
            return await inner.UploadFile(fileName, package, taskLog, cancellationToken);
        }
        catch (Exception e)
        {
            // Only SshException or SshEndpointConnectionException is logged; an exception of any
            // other type is rethrown without a log entry.
            if (e.IsSshCommunicationError())
            {
                logger.Warning(e, "Ssh Communication Error has occurred when uploading a file.");
            }

            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    public async Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command,
        ITaskLog taskLog,
        IScriptOutputFilter scriptOutputFilter,
        CancellationToken cancellationToken)
    {
        try
        {
            return await inner.ExecuteCommand(command, taskLog, scriptOutputFilter, cancellationToken);
        }
        catch (Exception e)
        {
            if (e.IsSshCommunicationError())
            {
                logger.Warning(e, "Ssh Communication Error has occurred when executing a script.");
            }

            throw;
        }
    }

    public void Dispose()
    {
        inner.Dispose();
    }
}
