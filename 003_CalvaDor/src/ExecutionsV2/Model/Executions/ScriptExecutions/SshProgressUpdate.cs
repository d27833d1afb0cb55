/*
 * Holds one immutable progress snapshot of a long-running SSH process: which poll iteration
 * produced it, the process state, the exit code and the output lines gathered for that update.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Executions.LongRunning;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class SshProgressUpdate : IDeepCloneable<SshProgressUpdate>, IEquatable<SshProgressUpdate>, ILongRunningProcessProgressUpdate
{
    public SshProgressUpdate(
        int iteration,
        int exitCode,
        ProcessState processState,
        List<SshProcessOutput> processOutput)
    {
        Iteration = iteration;
        ExitCode = exitCode;
        ProcessState = processState;
        ProcessOutput = processOutput;
    }

    public int Iteration { get; }
    /// <summary>
    /// A plain int, so it holds a value even while ProcessState is not Complete.
    /// ScriptExecution.ProcessScriptStatus keeps an exit code only once the state is Complete.
    /// </summary>
    public int ExitCode { get; }
    public ProcessState ProcessState { get; }
    /// <summary>
    /// The list reference is stored as given and not copied, so the caller's list and this update
    /// share contents.
    /// </summary>
    public List<SshProcessOutput> ProcessOutput { get; }
}
