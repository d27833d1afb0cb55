/*
 * Runs a script command on the local machine, passing output to a ScriptOutputActionHandler, and
 * exposes the ScriptSyntax it runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Variables;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public interface ILocalScriptRunner
    {
        ScriptSyntax ScriptSyntax { get; }

        /// <summary>
        /// securityContext is optional and defaults to LocalScriptRunner.SecurityContext.Automatic
        /// when omitted.
        /// </summary>
        Task<ScriptResult> Run(
            ExecuteScriptCommand command,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken, LocalScriptRunner.SecurityContext securityContext = LocalScriptRunner.SecurityContext.Automatic);
    }
}
