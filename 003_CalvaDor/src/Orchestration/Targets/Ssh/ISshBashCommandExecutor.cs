/*
 * Internal contract to run a raw script on a machine. It takes the command, a correlation id, a
 * script ticket and an output action handler, and returns a ScriptResult.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Ssh;

interface ISshBashCommandExecutor
{
    Task<ScriptResult> ExecuteRawScript(
        ExecuteScriptCommand command,
        Machine machine,
        CorrelationId correlationId,
        ScriptTicket scriptTicket,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken);
}
