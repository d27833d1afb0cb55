// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
// The newer script services: the caller names the ticket itself, so a start that is sent twice starts the
// script once; a start may wait a while for a short script to finish and answer with its end state.
namespace Octopus.Tentacle.Contracts.ScriptServiceV2
{
    /// <summary>A script for the agent to run under a ticket the caller chose.</summary>
    public class StartScriptCommandV2
    {
        public StartScriptCommandV2(string scriptBody,
            ScriptIsolationLevel isolation,
            TimeSpan? scriptIsolationMutexTimeout,
            string? isolationMutexName,
            string[] arguments,
            string? taskId,
            ScriptTicket scriptTicket,
            TimeSpan? durationToWaitForScriptToFinish,
            Dictionary<ScriptType, string> additionalScripts,
            params ScriptFile[] files)
        {
            ScriptBody = scriptBody;
            Isolation = isolation;
            ScriptIsolationMutexTimeout = scriptIsolationMutexTimeout;
            IsolationMutexName = isolationMutexName;
            Arguments = arguments;
            TaskId = taskId;
            ScriptTicket = scriptTicket;
            DurationToWaitForScriptToFinish = durationToWaitForScriptToFinish;
            Scripts = additionalScripts;
            Files = files.ToList();
        }

        public string ScriptBody { get; }
        public ScriptIsolationLevel Isolation { get; }
        public TimeSpan? ScriptIsolationMutexTimeout { get; }
        public string? IsolationMutexName { get; }
        public string[] Arguments { get; }
        public string? TaskId { get; }
        public ScriptTicket ScriptTicket { get; }
        public TimeSpan? DurationToWaitForScriptToFinish { get; }
        public Dictionary<ScriptType, string> Scripts { get; }
        public List<ScriptFile> Files { get; }
    }

    /// <summary>A status, cancel or complete request: the ticket and the log sequence read up to.</summary>
    public class ScriptStatusRequestV2
    {
        public ScriptStatusRequestV2(ScriptTicket ticket, long lastLogSequence)
        {
            Ticket = ticket;
            LastLogSequence = lastLogSequence;
        }

        public ScriptTicket Ticket { get; }
        public long LastLogSequence { get; }
    }

    public class ScriptStatusResponseV2
    {
        public ScriptStatusResponseV2(ScriptTicket ticket, ProcessState state, int exitCode, List<ProcessOutput> logs, long nextLogSequence)
        {
            Ticket = ticket;
            State = state;
            ExitCode = exitCode;
            Logs = logs ?? new List<ProcessOutput>();
            NextLogSequence = nextLogSequence;
        }

        public ScriptTicket Ticket { get; }
        public ProcessState State { get; }
        public int ExitCode { get; }
        public List<ProcessOutput> Logs { get; }
        public long NextLogSequence { get; }
    }

    public interface IScriptServiceV2
    {
        ScriptStatusResponseV2 StartScript(StartScriptCommandV2 command);
        ScriptStatusResponseV2 GetStatus(ScriptStatusRequestV2 request);
        ScriptStatusResponseV2 CancelScript(ScriptStatusRequestV2 request);
        void CompleteScript(ScriptStatusRequestV2 request);
    }
}

namespace Octopus.Tentacle.Contracts.KubernetesScriptServiceV1
{
    using Octopus.Tentacle.Contracts.ScriptServiceV2;

    /// <summary>The image a script pod runs in, and the feed (with credentials) it is pulled from.</summary>
    public class PodImageConfigurationV1
    {
        public PodImageConfigurationV1(string image, string? feedUrl, string? feedUsername, string? feedPassword)
        {
            Image = image;
            FeedUrl = feedUrl;
            FeedUsername = feedUsername;
            FeedPassword = feedPassword;
        }

        public string Image { get; }
        public string? FeedUrl { get; }
        public string? FeedUsername { get; }
        public string? FeedPassword { get; }
    }

    /// <summary>A script for a Kubernetes agent, run in its own pod.</summary>
    public class StartKubernetesScriptCommandV1
    {
        public StartKubernetesScriptCommandV1(ScriptTicket scriptTicket,
            string? taskId,
            string scriptBody,
            string[] arguments,
            ScriptIsolationLevel isolation,
            TimeSpan? scriptIsolationMutexTimeout,
            string? isolationMutexName,
            PodImageConfigurationV1? podImageConfiguration,
            string? scriptPodServiceAccountName,
            string? scriptPodPlatform,
            bool isRawScript,
            KubernetesAgentAuthContext? authContext,
            Dictionary<ScriptType, string> additionalScripts,
            params ScriptFile[] files)
        {
            ScriptTicket = scriptTicket;
            TaskId = taskId;
            ScriptBody = scriptBody;
            Arguments = arguments;
            Isolation = isolation;
            ScriptIsolationMutexTimeout = scriptIsolationMutexTimeout;
            IsolationMutexName = isolationMutexName;
            PodImageConfiguration = podImageConfiguration;
            ScriptPodServiceAccountName = scriptPodServiceAccountName;
            ScriptPodPlatform = scriptPodPlatform;
            IsRawScript = isRawScript;
            AuthContext = authContext;
            Scripts = additionalScripts;
            Files = files.ToList();
        }

        public ScriptTicket ScriptTicket { get; }
        public string? TaskId { get; }
        public string ScriptBody { get; }
        public string[] Arguments { get; }
        public ScriptIsolationLevel Isolation { get; }
        public TimeSpan? ScriptIsolationMutexTimeout { get; }
        public string? IsolationMutexName { get; }
        public PodImageConfigurationV1? PodImageConfiguration { get; }
        public string? ScriptPodServiceAccountName { get; }
        public string? ScriptPodPlatform { get; }
        public bool IsRawScript { get; }
        public KubernetesAgentAuthContext? AuthContext { get; }
        public Dictionary<ScriptType, string> Scripts { get; }
        public List<ScriptFile> Files { get; }
    }

    /// <summary>The Kubernetes agent's script service; status, cancel and complete work as in the V2 service.</summary>
    public interface IKubernetesScriptServiceV1
    {
        ScriptStatusResponseV2 StartScript(StartKubernetesScriptCommandV1 command);
        ScriptStatusResponseV2 GetStatus(ScriptStatusRequestV2 request);
        ScriptStatusResponseV2 CancelScript(ScriptStatusRequestV2 request);
        void CompleteScript(ScriptStatusRequestV2 request);
    }
}

namespace Octopus.Tentacle.Contracts.Capabilities
{
    /// <summary>The names of the services an agent hosts.</summary>
    public class CapabilitiesResponseV2
    {
        public CapabilitiesResponseV2(IReadOnlyList<string> supportedCapabilities)
        {
            SupportedCapabilities = supportedCapabilities ?? Array.Empty<string>();
        }

        public IReadOnlyList<string> SupportedCapabilities { get; }
    }

    /// <summary>Asked first: an agent too old to host it only has the first script service.</summary>
    public interface ICapabilitiesServiceV2
    {
        CapabilitiesResponseV2 GetCapabilities();
    }
}
