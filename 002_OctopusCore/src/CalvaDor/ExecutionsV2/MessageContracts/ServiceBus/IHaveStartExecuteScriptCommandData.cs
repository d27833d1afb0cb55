using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// What a machine needs to run a script: the scripts, their files and bootstrapper arguments, and
/// the mutex (name, level, timeout) that isolates it from other scripts.
/// </summary>
public interface IHaveStartExecuteScriptCommandData
{
    ScriptExecutionId ScriptExecutionId { get; }
    ScriptCollection Scripts { get; }
    ScriptFileWithContent[] ScriptFiles { get; }
    string[] BootstrapperArguments { get; }
    ScriptIsolationLevel ScriptIsolationLevel { get; }
    string? IsolationMutexName { get; }
    TimeSpan? IsolationMutexTimeout { get; }
}
