// Stand-in for the agent's client library (outside code that no registry here serves): written from this program's calls.
using Octopus.Tentacle.Client.EventDriven;
using Octopus.Tentacle.Client.Retries;
using Octopus.Tentacle.Contracts;

namespace Octopus.Tentacle.Client.EventDriven
{
    /// <summary>Which agent service a script was started with; its status, cancel and complete go to the same one.</summary>
    public enum ScriptServiceVersion
    {
        ScriptServiceVersion1,
        ScriptServiceVersion2,
        KubernetesScriptServiceVersion1
    }

    /// <summary>
    /// What the next call about a running script needs: its ticket, the log sequence read up to and the service
    /// it runs under. Travels between messages as JSON, so each value is a constructor parameter of its name.
    /// </summary>
    public class CommandContext
    {
        public CommandContext(ScriptTicket scriptTicket, long nextLogSequence, ScriptServiceVersion scripServiceVersionUsed)
        {
            ScriptTicket = scriptTicket;
            NextLogSequence = nextLogSequence;
            ScripServiceVersionUsed = scripServiceVersionUsed;
        }

        public ScriptTicket ScriptTicket { get; }
        public long NextLogSequence { get; }
        public ScriptServiceVersion ScripServiceVersionUsed { get; }
    }
}

namespace Octopus.Tentacle.Client.Retries
{
    /// <summary>Whether a call interrupted on the way is tried again, and for how long at most.</summary>
    public class RpcRetrySettings
    {
        public RpcRetrySettings(bool useAutomaticRetriesForLongRunningRequests, TimeSpan maxRetryToAllowForLongRunningCalls)
        {
            RetriesEnabled = useAutomaticRetriesForLongRunningRequests;
            RetryDuration = maxRetryToAllowForLongRunningCalls;
        }

        public bool RetriesEnabled { get; }
        public TimeSpan RetryDuration { get; }
    }
}

namespace Octopus.Tentacle.Client
{
    public class TentacleClientOptions
    {
        /// <param name="minimumAttemptsForInterruptedLongRunningCalls">
        /// How many times a call interrupted on the way is tried at least, whether or not retries are enabled.
        /// </param>
        public TentacleClientOptions(RpcRetrySettings rpcRetrySettings, int minimumAttemptsForInterruptedLongRunningCalls = 1)
        {
            RpcRetrySettings = rpcRetrySettings;
            MinimumAttemptsForInterruptedLongRunningCalls = Math.Max(1, minimumAttemptsForInterruptedLongRunningCalls);
        }

        public RpcRetrySettings RpcRetrySettings { get; }
        public int MinimumAttemptsForInterruptedLongRunningCalls { get; }
    }
}

namespace Octopus.Tentacle.Client.Scripts
{
    /// <summary>How long to wait before the given (0-based) status check of a running script.</summary>
    public interface IScriptObserverBackoffStrategy
    {
        TimeSpan GetBackoff(int iteration);
    }

    /// <summary>
    /// Half a second for the first 21 checks (about ten seconds), then 750 ms more for each check, up to five
    /// seconds: a long script is not polled hard.
    /// </summary>
    public class DefaultScriptObserverBackoffStrategy : IScriptObserverBackoffStrategy
    {
        public TimeSpan GetBackoff(int iteration)
            => iteration <= 20
                ? TimeSpan.FromMilliseconds(500)
                : TimeSpan.FromMilliseconds(Math.Min(5000, (iteration - 20) * 750));
    }

    /// <summary>For polling agents, where a check is cheap: half a second, growing by 250 ms a check after 20, up to two seconds.</summary>
    public class PollingTentacleScriptObserverBackoffStrategy : IScriptObserverBackoffStrategy
    {
        public TimeSpan GetBackoff(int iteration)
            => iteration <= 20
                ? TimeSpan.FromMilliseconds(500)
                : TimeSpan.FromMilliseconds(Math.Min(2000, 500 + (iteration - 20) * 250));
    }

    /// <summary>Whether this start may repeat an earlier one that was sent (so the agent may already run it).</summary>
    public enum StartScriptIsBeingReAttempted
    {
        No,
        Yes
    }

    /// <summary>A script's status after one call, and the context for the next call about it.</summary>
    public class ScriptOperationExecutionResult
    {
        public ScriptOperationExecutionResult(ScriptStatus scriptStatus, CommandContext contextForNextCommand)
        {
            ScriptStatus = scriptStatus;
            ContextForNextCommand = contextForNextCommand;
        }

        public ScriptStatus ScriptStatus { get; }
        public CommandContext ContextForNextCommand { get; }
    }

    /// <summary>How a script run to its end finished.</summary>
    public class ScriptExecutionResult
    {
        public ScriptExecutionResult(ProcessState state, int exitCode)
        {
            State = state;
            ExitCode = exitCode;
        }

        public ProcessState State { get; }
        public int ExitCode { get; }
    }
}
