/*
 * Sends a script's process output to the task log and pulls service messages out of it. Each write
 * is handed, by source, to one of three ServiceMessageParsers. A parser calls back WritePlainText
 * for ordinary text or ServiceMessage for a parsed message. ServiceMessage records every message
 * and can switch where stdout and stderr go, storing the matching category in the shared
 * ScriptOutputFilterState. It also gathers output variables, artifacts, progress, the result
 * message and unhandled actions. Finish asks every parser to flush, so it belongs after the last
 * Write.
 */
using System;
using System.Collections.Generic;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Tentacle.Contracts;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    public class ScriptOutputFilter : IScriptOutputFilter
    {
        readonly ITaskLog taskLog;
        readonly ICalamariDataLogger logger;
        /// <summary>
        /// This state is shared with the parsers. Its Debug, Output and Error categories are kept
        /// in step with the current targets, so a filter built from the same state routes output
        /// the same way.
        /// </summary>
        readonly ScriptOutputFilterState state;
        readonly ScriptOutputActionHandler? scriptOutputActionHandler;
        readonly IReadOnlyDictionary<ProcessOutputSource, ServiceMessageParser> serviceMessageParsers;
        readonly Action<string> debugTarget;
        /// <summary>
        /// Discards text. It is used when a message says to ignore stdout or stderr.
        /// </summary>
        readonly Action<string> nullTarget = _ => { };
        readonly Action<int, string> progressTarget;
        /// <summary>
        /// outputTarget and errorTarget are replaced by service messages. debugTarget and
        /// progressTarget stay fixed after construction.
        /// </summary>
        Action<string>? outputTarget;
        Action<string>? errorTarget;
        /// <summary>
        /// Every parsed message is appended here, including the recognised ones the switch in
        /// ServiceMessage consumes.
        /// </summary>
        readonly List<ServiceMessage> serviceMessages = new List<ServiceMessage>();

        /// <summary>
        /// Its parameters match the first constructor, so a filter built through it starts from a
        /// fresh ScriptOutputFilterState.
        /// </summary>
        public delegate ScriptOutputFilter Factory(
            ITaskLog taskLog,
            ICalamariDataLogger logger,
            ScriptOutputActionHandler? scriptOutputActionHandler);

        /// <summary>
        /// A fresh state starts with debug as Verbose, stderr as Error and stdout as Info.
        /// </summary>
        public ScriptOutputFilter(
            ITaskLog taskLog,
            ICalamariDataLogger logger,
            ScriptOutputActionHandler? scriptOutputActionHandler)
            : this(taskLog, logger, scriptOutputActionHandler, new ScriptOutputFilterState())
        { }

        /// <summary>
        /// An existing state is accepted so routing and partly parsed text carry on. The targets
        /// come from its categories, and each parser gets that stream's parser state.
        /// </summary>
        public ScriptOutputFilter(
            ITaskLog taskLog,
            ICalamariDataLogger logger,
            ScriptOutputActionHandler? scriptOutputActionHandler,
            ScriptOutputFilterState state)
        {
            this.taskLog = taskLog;
            this.logger = logger;
            this.state = state;

            this.scriptOutputActionHandler = scriptOutputActionHandler;
            debugTarget = GetTarget(taskLog, state.Debug);
            outputTarget = GetTarget(taskLog, state.Output);
            errorTarget = GetTarget(taskLog, state.Error);
            progressTarget = taskLog.UpdateProgress;

            // Each lambda captures its own source, so plain text returns to the matching target.
            // All three parsers share the one ServiceMessage callback.
            serviceMessageParsers = new Dictionary<ProcessOutputSource, ServiceMessageParser>()
            {
                {ProcessOutputSource.StdOut, new ServiceMessageParser(line => WritePlainText(ProcessOutputSource.StdOut, line), ServiceMessage, state.OutputState)},
                {ProcessOutputSource.StdErr, new ServiceMessageParser(line => WritePlainText(ProcessOutputSource.StdErr, line), ServiceMessage, state.ErrorState)},
                {ProcessOutputSource.Debug, new ServiceMessageParser(line => WritePlainText(ProcessOutputSource.Debug, line), ServiceMessage, state.DebugState)}
            };
        }

        public OutputVariableCollection OutputVariables { get; } = new OutputVariableCollection();

        public List<CollectedArtifact> Artifacts { get; } = new List<CollectedArtifact>();

        public List<ScriptOutputAction> Actions { get; } = new List<ScriptOutputAction>();

        // Copy the list since this class recycles the underlying list in Finish - consumers need to be able to hold them
        public List<ServiceMessage> ServiceMessages => new List<ServiceMessage>(serviceMessages);

        public string? ResultMessage { get; private set; }

        public void Write(IEnumerable<ProcessOutput> output)
        {
            foreach (var item in output)
            {
                Write(item.Source, item.Text);
            }
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any source other than StdOut,
        /// StdErr or Debug.
        /// </summary>
        public void Write(ProcessOutputSource source, string text) => serviceMessageParsers[source].Append(text);

        /// <summary>
        /// A source value not named in the switch is dropped silently.
        /// </summary>
        void WritePlainText(ProcessOutputSource source, string text)
        {
            switch (source)
            {
                case ProcessOutputSource.Debug:
                    debugTarget(text);
                    break;
                case ProcessOutputSource.StdOut:
                    outputTarget?.Invoke(text);
                    break;
                case ProcessOutputSource.StdErr:
                    errorTarget?.Invoke(text);
                    break;
            }
        }

        /// <summary>
        /// Messages arrive here in stream order, so a routing message affects only text that comes
        /// after it.
        /// </summary>
        void ServiceMessage(ServiceMessage serviceMessage)
        {
            serviceMessages.Add(serviceMessage);

            switch (serviceMessage.Name)
            {
                case "stderr-ignore":
                    // A null category makes GetTarget return a no-op, so a filter rebuilt from
                    // this state also discards stderr.
                    state.Error = null;
                    errorTarget = nullTarget;
                    break;
                case "stderr-default":
                // stderr-default and stderr-error both route stderr to Error, the same category a
                // fresh state uses.
                case "stderr-error":
                    state.Error = LogCategory.Error;
                    errorTarget = taskLog.Error;
                    break;
                case "stderr-progress":
                    state.Error = LogCategory.Verbose;
                    errorTarget = taskLog.Verbose;
                    break;
                case "stderr-output":
                    state.Error = LogCategory.Info;
                    errorTarget = taskLog.Info;
                    break;
                case "setVariable":
                    var name = serviceMessage.GetValue("name");
                    var value = serviceMessage.GetValue("value");
                    // A value counts as sensitive only if it parses and is true. For example,
                    // "True" counts, while "yes" or a missing property does not.
                    var sensitiveParsed = bool.TryParse(serviceMessage.GetValue("sensitive"), out var sensitive);
                    // A setVariable with no name is dropped. A later one with the same name
                    // overwrites the earlier variable.
                    if (name != null)
                    {
                        OutputVariables[name] = new OutputVariable(name, value!, sensitiveParsed && sensitive);
                        if (sensitiveParsed && sensitive)
                        {
                            // Registering the value with the task log as sensitive happens after
                            // it is stored as an output variable.
                            taskLog.WithSensitiveValue(value!);
                        }
                    }
                    break;
                case "mask":
                    var valueToMask = serviceMessage.GetValue("value");
                    // A null or empty value is skipped, so nothing empty is registered as
                    // sensitive.
                    if (!string.IsNullOrEmpty(valueToMask))
                        taskLog.WithSensitiveValue(valueToMask!);
                    break;
                case "progress":
                    var message = serviceMessage.GetValue("message");
                    var percentageParsed = int.TryParse(serviceMessage.GetValue("percentage"), out var percentage);
                    // A missing or non-numeric percentage drops the whole progress message. The
                    // message text itself may be null.
                    if (percentageParsed)
                    {
                        progressTarget(percentage, message!);
                    }
                    break;
                case "createArtifact":
                    var artifactName = serviceMessage.GetValue("name");
                    var artifactPath = serviceMessage.GetValue("path");
                    // If length is missing or not a number, TryParse leaves it at 0, so the
                    // artifact gets Length 0.
                    var lengthParsed = long.TryParse(serviceMessage.GetValue("length"), out var length);
                    // An artifact needs a name, but its path may be null.
                    if (artifactName != null)
                    {
                        Artifacts.Add(new CollectedArtifact(artifactName, artifactPath)
                            { Length = length });
                    }

                    break;
                case "resultMessage":
                    // The last resultMessage wins, and a message without a "message" property sets
                    // this back to null.
                    ResultMessage = serviceMessage.GetValue("message");
                    break;
                case "calamari-timed-operation":
                    var operationName = serviceMessage.GetValue("name");
                    var operationId = serviceMessage.GetValue("operationId");
                    var durationMilliseconds = serviceMessage.GetValue("durationMilliseconds");
                    var outcome = serviceMessage.GetValue("outcome");
                    // The raw strings are passed through unparsed, so the logger receives
                    // durationMilliseconds as text.
                    logger.TimedOperation(operationId, operationName, outcome, durationMilliseconds);
                    break;
                case "calamari-deployment-metric":
                    var deploymentId = serviceMessage.GetValue("operationId");
                    var metric = serviceMessage.GetValue("metric");
                    var metricValue = serviceMessage.GetValue("value");
                    logger.DeploymentMetric(deploymentId, metric, metricValue);
                    break;
                case "stdout-default":
                    state.Output = LogCategory.Info;
                    outputTarget = taskLog.Info;
                    break;
                case "stdout-error":
                    state.Output = LogCategory.Error;
                    outputTarget = taskLog.Error;
                    break;
                case "stdout-ignore":
                    state.Output = null;
                    outputTarget = nullTarget;
                    break;
                case "stdout-verbose":
                    state.Output = LogCategory.Verbose;
                    outputTarget = taskLog.Verbose;
                    break;
                case "stdout-warning":
                    state.Output = LogCategory.Warning;
                    outputTarget = taskLog.Warn;
                    break;
                case "stdout-highlight":
                    state.Output = LogCategory.Highlight;
                    // Highlight, Wait and Retry have no dedicated log method, so they go through
                    // Write with their category. This matches the default branch of GetTarget.
                    outputTarget = s => taskLog.Write(LogCategory.Highlight, s);
                    break;
                case "stdout-wait":
                    state.Output = LogCategory.Wait;
                    outputTarget = s => taskLog.Write(LogCategory.Wait, s);
                    break;
                case "stdout-retry":
                    state.Output = LogCategory.Retry;
                    outputTarget = s => taskLog.Write(LogCategory.Retry, s);
                    break;
                default:
                    // An unrecognised name becomes an action. It is kept when no handler
                    // exists or the handler returns false.
                    var message2 = new ScriptOutputAction(serviceMessage.Name, serviceMessage.Properties);
                    if (scriptOutputActionHandler == null || !scriptOutputActionHandler(message2))
                    {
                        Actions.Add(message2);
                    }
                    break;
            }
        }

        public void Finish()
        {
            // Only text the parsers still hold is flushed. The collected variables, artifacts and
            // messages are left as they are.
            serviceMessageParsers.Values.ForEach(smp => smp.Flush());
        }

        /// <summary>
        /// Maps a stored category to a log call. For example, Warning maps to Warn, Highlight maps
        /// to Write(Highlight, s), and null maps to a no-op.
        /// </summary>
        static Action<string> GetTarget(ITaskLog taskLog, LogCategory? logCategory)
        {
            if (logCategory == null)
                return _ => { };
            return logCategory switch
            {
                LogCategory.Trace => taskLog.Trace,
                LogCategory.Verbose => taskLog.Verbose,
                LogCategory.Info => taskLog.Info,
                LogCategory.Warning => taskLog.Warn,
                LogCategory.Error => taskLog.Error,
                _ => s => taskLog.Write(logCategory.Value, s)
            };
        }
    }
}
