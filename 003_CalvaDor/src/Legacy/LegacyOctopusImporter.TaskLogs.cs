/*
 * Rebuilds the log of a server task imported from a legacy instance, writing entries into
 * logStorage under a correlation id equal to the task id. MapTaskLog clears any existing log and
 * then takes one of three paths: a placeholder when there is no attachment, one entry carrying the
 * plain-text log, or a recursive walk of the activity tree through MapTaskLogNode. AppendLog and
 * AppendProgress wrap each event in a Message between two fixed actor ids and append only its
 * body. Small helpers build UPNs, parse retention units, filter projects and rewrite legacy $(...)
 * variable expressions into #{...} form.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Octopus.Platform.Data.Import;
using Octopus.Platform.Deployment.Data.Import;
using Octopus.Platform.Deployment.Data.Import.Maps;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Logging.Reports;
using Octopus.Platform.Deployment.Persistence.Aggregates.IndividualAccounts;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents;
using Octopus.Platform.Documents.Extensions;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Extensibility;
using Octopus.Platform.Model;
using Octopus.Platform.Model.ActionPackages;
using Octopus.Platform.VersionNumbers;
using CalvaDor.Legacy.TaskOutput;
using Octostache;
using Pipefish;
using Pipefish.Core;
using TinyMessenger;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        private string MakeUpn(string username, string upnSuffix)
        {
            if (string.IsNullOrWhiteSpace(upnSuffix))
                return username;
            if (username.Contains('@'))
                return username;
            return username.Trim().ToLower() + "@" + upnSuffix.Trim().ToLower();
        }

        private RetentionUnit Unit(object sourceUnit)
        {
            // The text must exactly match a RetentionUnit member name, since this overload is
            // case-sensitive; an unknown name throws ArgumentException.
            return (RetentionUnit)Enum.Parse(typeof (RetentionUnit), sourceUnit.ToString());
        }

        private void MapTaskLog(Document sourceTask, ServerTask task)
        {
            string correlationId = task.Id;
            // Clearing first means importing the same task again replaces its log rather than
            // adding a second copy.
            logStorage.DeleteLog(task.Id);

            // With no attachment, a fixed IsRunning, three messages and Complete sequence still
            // leaves the task with a finished log.
            if (sourceTask.Attachment == null)
            {
                AppendProgress(correlationId, ProgressMessageCategory.IsRunning, DateTimeOffset.Now, "Imported from legacy server");
                AppendLog(correlationId, TraceCategory.Verbose, DateTimeOffset.Now, "This task was imported from an earlier version of Octopus Deploy or Deployment Manager.");
                AppendLog(correlationId, TraceCategory.Verbose, DateTimeOffset.Now, "The source task ID in the legacy instation was: " + sourceTask.Reference.SourceId + ".");
                AppendLog(correlationId, TraceCategory.Warning, DateTimeOffset.Now, "During the import process, an output log for the task could not be located.");
                AppendProgress(correlationId, ProgressMessageCategory.Complete, DateTimeOffset.Now, null);
                return;
            }

            LegacyTaskOutputModel taskOutput = LegacyTaskOutputModelBuilder.CreateFrom(sourceTask.Attachment);

            // A plain-text log takes priority, so the activity tree is used only when PlainTextLog
            // is null.
            if (taskOutput.PlainTextLog != null)
            {
                AppendProgress(correlationId, ProgressMessageCategory.IsRunning, DateTimeOffset.Now, "Imported from legacy server");
                AppendLog(correlationId, TraceCategory.Verbose, DateTimeOffset.Now, "This task was created by an early version of Octopus Deploy or Deployment Manager that stored plain text logs. The original log output follows.", taskOutput.PlainTextLog);

                // The ordinal, case-sensitive ERROR check runs first, so a log containing both
                // ERROR and WARN gets only the error entry.
                if(taskOutput.PlainTextLog.Contains("ERROR"))
                    AppendLog(correlationId, TraceCategory.Error, DateTimeOffset.Now, "Errors were reported in the log.");
                else if(taskOutput.PlainTextLog.Contains("WARN"))
                    AppendLog(correlationId, TraceCategory.Warning, DateTimeOffset.Now, "Warnings were reported in the log.");

                AppendProgress(correlationId, ProgressMessageCategory.Complete, DateTimeOffset.Now, null);
                return;
            }

            MapTaskLogNode(correlationId, taskOutput.ActivityLog, first: true);
        }

        /// <summary>
        /// Per node: IsRunning progress, then every child, then this node's own log and status,
        /// then Complete, so a parent's own log follows its children's entries.
        /// </summary>
        private void MapTaskLogNode(string correlationId, LegacyActivityElement element, bool first = false)
        {
            string name = element.Name ?? "<Unnamed Activity>";
            AppendProgress(correlationId, ProgressMessageCategory.IsRunning, DateTimeOffset.Now, name);

            if (first)
            {
                AppendLog(correlationId, TraceCategory.Verbose, DateTimeOffset.Now, "This task was imported from a version of Octopus Deploy or Deployment Manager that stored text logs. The dates/times shown to the right correspond with the time of import; the actual log event times are shown in the log output itself.");
            }

            // Null Children is treated as an empty list, so leaves need no special case.
            foreach (var child in (element.Children ?? Enumerable.Empty<LegacyActivityElement>()))
            {
                // Each child gets a fresh id under its parent's path, e.g. "ServerTasks-1" becomes
                // "ServerTasks-1/" plus 32 hex digits ("N" format has no hyphens), which nests
                // child entries under the parent.
                MapTaskLogNode(correlationId + "/" + Guid.NewGuid().ToString("N"), child);
            }

            AppendLog(correlationId, TraceCategory.Verbose, DateTimeOffset.Now, "Running " + name, element.Log);

            // Failed adds a Fatal entry and Skipped adds a Skipped progress before Complete; any
            // other status adds nothing.
            if (element.Status == LegacyActivityStatus.Failed)
                AppendLog(correlationId, TraceCategory.Fatal, DateTimeOffset.Now, "The activity failed.");
            else if (element.Status == LegacyActivityStatus.Skipped)
                AppendProgress(correlationId, ProgressMessageCategory.Skipped, DateTimeOffset.Now, null);

            AppendProgress(correlationId, ProgressMessageCategory.Complete, DateTimeOffset.Now, null);
        }

        private void AppendLog(string correlationId, TraceCategory category, DateTimeOffset occurred, string text, string detail = null)
        {
            LogMessageEvent log = new LogMessageEvent(correlationId, category, occurred, text, detail);
            // Only the body of the message is appended; the sender and receiver ids are built on
            // commsConfiguration.Squid.
            Message message = new Message(new ActorId("Anonymous", commsConfiguration.Squid), new ActorId("Octopus.Logger", commsConfiguration.Squid), log);
            logStorage.Append(message.GetBody<LogMessageEvent>());
        }

        private void AppendProgress(string correlationId, ProgressMessageCategory category, DateTimeOffset occurred, string text)
        {
            // Progress is 100 for Complete and 0 for every other category.
            ProgressMessageEvent log = new ProgressMessageEvent(correlationId, category, occurred, category == ProgressMessageCategory.Complete ? 100 : 0, text);
            Message message = new Message(new ActorId("Anonymous", commsConfiguration.Squid), new ActorId("Octopus.Logger", commsConfiguration.Squid), log);
            logStorage.Append(message.GetBody<ProgressMessageEvent>());
        }

        private bool IsProjectRelevant(string projectId)
        {
            return allProjectIds.Contains(projectId);
        }

        private string ReplaceRedGateExpressionsWithOctopus(string value)
        {
            // Only a leading, case-insensitive "RedGate" is swapped, e.g. "redgate.Env" becomes
            // "Octopus.Env".
            if (value.StartsWith("RedGate", StringComparison.OrdinalIgnoreCase))
            {
                value = "Octopus" + value.Substring("RedGate".Length);
            }

            // One or more '$' then a parenthesised name; the lazy .*? stops at the first ')', e.g.
            // "$(Db)" becomes "#{Db}".
            value = Regex.Replace(value, @"(?<pref>\$+)\((?<varname>.*?)\)",
                delegate(Match replacer)
                {
                    string expression = replacer.Groups["pref"].Value;
                    // Exactly two dollars ("$$(X)") is left unchanged, while three or more are all
                    // consumed, so "$$$(X)" becomes "#{X}".
                    if (expression.Length == 2) return replacer.Value;

                    string varName = replacer.Groups["varname"].Value;
                    // Inside the name every case-sensitive "RedGate" is replaced, not only a
                    // leading one.
                    varName = varName.Replace("RedGate", "Octopus");

                    // "Step::Var" becomes "Octopus.Action[Step].Var"; "A::B::C" or "::B" do not
                    // give exactly two non-empty parts, so a warning is logged and the name is
                    // wrapped unchanged.
                    if (varName.Contains("::"))
                    {
                        var parts = varName.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length != 2)
                        {
                            log.WarnFormat("Cannot parse variable expression: " + varName);
                        }
                        else
                        {
                            varName = "Octopus.Action[" + parts[0] + "]." + parts[1];
                        }
                    }
                    return "#{" + varName + "}";
                });
            return value;
        }
    }
}
