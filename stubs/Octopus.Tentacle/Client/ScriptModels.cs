// Stand-in for the agent's client library (outside code that no registry here serves): written from this program's calls.
// The script commands the client sends: one for shell agents (listening or polling) and one for Kubernetes
// agents, each built by its builder.
using Octopus.Tentacle.Contracts;

namespace Octopus.Tentacle.Client.Scripts.Models
{
    /// <summary>Whether a script takes the agent's isolation mutex, under which name, and how long it may wait for it.</summary>
    public class ScriptIsolationConfiguration
    {
        public ScriptIsolationConfiguration(ScriptIsolationLevel isolationLevel, string mutexName, TimeSpan mutexTimeout)
        {
            IsolationLevel = isolationLevel;
            MutexName = mutexName;
            MutexTimeout = mutexTimeout;
        }

        public ScriptIsolationLevel IsolationLevel { get; }
        public string MutexName { get; }
        /// <summary><see cref="Timeout.InfiniteTimeSpan"/> waits as long as it takes.</summary>
        public TimeSpan MutexTimeout { get; }
    }

    /// <summary>A script for an agent: its ticket, body, additional scripts by type, arguments, files and isolation.</summary>
    public abstract class ExecuteScriptCommand
    {
        protected ExecuteScriptCommand(ScriptTicket scriptTicket,
            string taskId,
            string scriptBody,
            string[] arguments,
            ScriptIsolationConfiguration isolationConfiguration,
            Dictionary<ScriptType, string> additionalScripts,
            ScriptFile[] additionalFiles)
        {
            ScriptTicket = scriptTicket;
            TaskId = taskId;
            ScriptBody = scriptBody;
            Arguments = arguments;
            IsolationConfiguration = isolationConfiguration;
            Scripts = additionalScripts;
            Files = additionalFiles.ToList();
        }

        public ScriptTicket ScriptTicket { get; }
        public string TaskId { get; }
        public string ScriptBody { get; }
        public string[] Arguments { get; }
        public ScriptIsolationConfiguration IsolationConfiguration { get; }
        public Dictionary<ScriptType, string> Scripts { get; }
        public List<ScriptFile> Files { get; }
    }

    /// <summary>A script for a shell agent; the start may wait up to the given duration for it to finish.</summary>
    public class ExecuteShellScriptCommand : ExecuteScriptCommand
    {
        public ExecuteShellScriptCommand(ScriptTicket scriptTicket,
            string taskId,
            string scriptBody,
            string[] arguments,
            ScriptIsolationConfiguration isolationConfiguration,
            Dictionary<ScriptType, string> additionalScripts,
            ScriptFile[] additionalFiles,
            TimeSpan? durationToWaitForScriptToFinish)
            : base(scriptTicket, taskId, scriptBody, arguments, isolationConfiguration, additionalScripts, additionalFiles)
        {
            DurationToWaitForScriptToFinish = durationToWaitForScriptToFinish;
        }

        public TimeSpan? DurationToWaitForScriptToFinish { get; }
    }

    /// <summary>A script for a Kubernetes agent, run in a pod of the given image, account and platform.</summary>
    public class ExecuteKubernetesScriptCommand : ExecuteScriptCommand
    {
        public ExecuteKubernetesScriptCommand(ScriptTicket scriptTicket,
            string taskId,
            string scriptBody,
            string[] arguments,
            ScriptIsolationConfiguration isolationConfiguration,
            Dictionary<ScriptType, string> additionalScripts,
            ScriptFile[] additionalFiles,
            KubernetesImageConfiguration? imageConfiguration,
            string? scriptPodServiceAccountName,
            bool isRawScript,
            KubernetesAgentAuthContext? authContext,
            string? scriptPodPlatform)
            : base(scriptTicket, taskId, scriptBody, arguments, isolationConfiguration, additionalScripts, additionalFiles)
        {
            ImageConfiguration = imageConfiguration;
            ScriptPodServiceAccountName = scriptPodServiceAccountName;
            IsRawScript = isRawScript;
            AuthContext = authContext;
            ScriptPodPlatform = scriptPodPlatform;
        }

        public KubernetesImageConfiguration? ImageConfiguration { get; }
        public string? ScriptPodServiceAccountName { get; }
        public bool IsRawScript { get; }
        public KubernetesAgentAuthContext? AuthContext { get; }
        public string? ScriptPodPlatform { get; }
    }

    /// <summary>The image a Kubernetes script pod runs in and the feed it is pulled from.</summary>
    public class KubernetesImageConfiguration
    {
        public KubernetesImageConfiguration(string image, string? feedUrl, string? feedUsername, string? feedPassword)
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
}

namespace Octopus.Tentacle.Client.Scripts.Models.Builders
{
    using Octopus.Tentacle.Client.Scripts.Models;

    /// <summary>
    /// Collects a script command. The isolation mutex name defaults to "RunningScript" and its time-out to
    /// waiting as long as it takes; a command built without a ticket gets a new one.
    /// </summary>
    public abstract class ExecuteScriptCommandBuilder
    {
        public const string DefaultIsolationMutexName = "RunningScript";

        protected ExecuteScriptCommandBuilder(string taskId, ScriptIsolationLevel defaultIsolationLevel)
        {
            TaskId = taskId;
            IsolationLevel = defaultIsolationLevel;
        }

        protected string TaskId { get; }
        protected string ScriptBody { get; set; } = string.Empty;
        protected Dictionary<ScriptType, string> AdditionalScripts { get; } = new();
        protected List<string> Arguments { get; } = new();
        protected List<ScriptFile> Files { get; } = new();
        protected ScriptIsolationLevel IsolationLevel { get; set; }
        protected string IsolationMutexName { get; set; } = DefaultIsolationMutexName;
        protected TimeSpan IsolationMutexTimeout { get; set; } = Timeout.InfiniteTimeSpan;
        protected ScriptTicket? ScriptTicket { get; set; }

        /// <summary>Sets (replaces) the body.</summary>
        public ExecuteScriptCommandBuilder WithScriptBody(string scriptBody)
        {
            ScriptBody = scriptBody ?? string.Empty;
            return this;
        }

        /// <summary>Replaces every occurrence of a placeholder in the body set so far (ordinal match; a null value removes it).</summary>
        public ExecuteScriptCommandBuilder ReplaceInScriptBody(string oldValue, string? newValue)
        {
            ScriptBody = ScriptBody.Replace(oldValue, newValue ?? string.Empty, StringComparison.Ordinal);
            return this;
        }

        public ExecuteScriptCommandBuilder WithAdditionalScriptType(ScriptType scriptType, string scriptBody)
        {
            AdditionalScripts[scriptType] = scriptBody;
            return this;
        }

        public ExecuteScriptCommandBuilder WithArguments(IEnumerable<string> arguments)
        {
            if (arguments != null) Arguments.AddRange(arguments);
            return this;
        }

        public ExecuteScriptCommandBuilder WithScriptFile(ScriptFile scriptFile)
        {
            Files.Add(scriptFile);
            return this;
        }

        public ExecuteScriptCommandBuilder WithFiles(IEnumerable<ScriptFile> scriptFiles)
        {
            if (scriptFiles != null) Files.AddRange(scriptFiles.Where(f => f != null));
            return this;
        }

        public ExecuteScriptCommandBuilder WithIsolationLevel(ScriptIsolationLevel isolationLevel)
        {
            IsolationLevel = isolationLevel;
            return this;
        }

        public ExecuteScriptCommandBuilder WithFullIsolationLevel() => WithIsolationLevel(ScriptIsolationLevel.FullIsolation);

        public ExecuteScriptCommandBuilder WithNoIsolationLevel() => WithIsolationLevel(ScriptIsolationLevel.NoIsolation);

        public ExecuteScriptCommandBuilder WithIsolationMutexName(string isolationMutexName)
        {
            IsolationMutexName = isolationMutexName;
            return this;
        }

        public ExecuteScriptCommandBuilder WithIsolationMutexTimeout(TimeSpan isolationMutexTimeout)
        {
            IsolationMutexTimeout = isolationMutexTimeout;
            return this;
        }

        /// <summary>Waits for the mutex as long as it takes.</summary>
        public ExecuteScriptCommandBuilder WithNoIsolationMutexTimeout() => WithIsolationMutexTimeout(Timeout.InfiniteTimeSpan);

        public ExecuteScriptCommandBuilder WithScriptTicket(ScriptTicket scriptTicket)
        {
            ScriptTicket = scriptTicket;
            return this;
        }

        public abstract ExecuteScriptCommand Build();

        protected ScriptIsolationConfiguration BuildIsolationConfiguration() => new(IsolationLevel, IsolationMutexName, IsolationMutexTimeout);

        protected ScriptTicket BuildScriptTicket() => ScriptTicket ?? new ScriptTicket(Guid.NewGuid().ToString("N"));
    }

    /// <summary>Builds commands for shell agents; a start waits up to 5 seconds for a quick script to finish unless told otherwise.</summary>
    public class ExecuteShellScriptCommandBuilder : ExecuteScriptCommandBuilder
    {
        TimeSpan? durationStartScriptCanWaitForScriptToFinish = TimeSpan.FromSeconds(5);

        public ExecuteShellScriptCommandBuilder(string taskId, ScriptIsolationLevel defaultIsolationLevel)
            : base(taskId, defaultIsolationLevel)
        {
        }

        /// <summary>Null: the start answers at once.</summary>
        public ExecuteShellScriptCommandBuilder WithDurationStartScriptCanWaitForScriptToFinish(TimeSpan? duration)
        {
            durationStartScriptCanWaitForScriptToFinish = duration;
            return this;
        }

        public override ExecuteScriptCommand Build()
            => new ExecuteShellScriptCommand(BuildScriptTicket(),
                TaskId,
                ScriptBody,
                Arguments.ToArray(),
                BuildIsolationConfiguration(),
                new Dictionary<ScriptType, string>(AdditionalScripts),
                Files.ToArray(),
                durationStartScriptCanWaitForScriptToFinish);
    }

    /// <summary>Builds commands for Kubernetes agents; scripts run without isolation unless told otherwise.</summary>
    public class ExecuteKubernetesScriptCommandBuilder : ExecuteScriptCommandBuilder
    {
        KubernetesImageConfiguration? imageConfiguration;
        string? scriptPodServiceAccountName;
        bool isRawScript;
        KubernetesAgentAuthContext? authContext;
        string? scriptPodPlatform;

        public ExecuteKubernetesScriptCommandBuilder(string taskId)
            : base(taskId, ScriptIsolationLevel.NoIsolation)
        {
        }

        public ExecuteKubernetesScriptCommandBuilder WithKubernetesImageConfiguration(KubernetesImageConfiguration configuration)
        {
            imageConfiguration = configuration;
            return this;
        }

        public ExecuteKubernetesScriptCommandBuilder WithScriptPodServiceAccountName(string? serviceAccountName)
        {
            scriptPodServiceAccountName = serviceAccountName;
            return this;
        }

        public ExecuteKubernetesScriptCommandBuilder WithAuthContext(KubernetesAgentAuthContext context)
        {
            authContext = context;
            return this;
        }

        public ExecuteKubernetesScriptCommandBuilder WithScriptPodPlatform(string? platform)
        {
            scriptPodPlatform = platform;
            return this;
        }

        /// <summary>The body runs as it is, without the agent's bootstrapping.</summary>
        public ExecuteKubernetesScriptCommandBuilder IsRawScript()
        {
            isRawScript = true;
            return this;
        }

        public override ExecuteScriptCommand Build()
            => new ExecuteKubernetesScriptCommand(BuildScriptTicket(),
                TaskId,
                ScriptBody,
                Arguments.ToArray(),
                BuildIsolationConfiguration(),
                new Dictionary<ScriptType, string>(AdditionalScripts),
                Files.ToArray(),
                imageConfiguration,
                scriptPodServiceAccountName,
                isRawScript,
                authContext,
                scriptPodPlatform);
    }
}
