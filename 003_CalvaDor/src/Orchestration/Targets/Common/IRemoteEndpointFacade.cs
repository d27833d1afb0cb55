/*
 * Single interface for a remote endpoint: upload a file as a DataStream, and run a script command
 * with output filtering. It is IDisposable, so its owner must dispose it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IRemoteEndpointFacade : IDisposable
{
    /// <summary>
    /// fileName names the upload target; the result comes back as an UploadResult.
    /// </summary>
    Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken);
        
    /// <summary>
    /// Output passes through scriptOutputFilter, and the outcome is returned as a ScriptResult.
    /// </summary>
    Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command, ITaskLog taskLog, IScriptOutputFilter scriptOutputFilter,  CancellationToken cancellationToken);
}
