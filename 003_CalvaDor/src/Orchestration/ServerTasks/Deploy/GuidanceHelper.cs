/*
 * Turns a submitted interruption form into a guidance outcome and records the response in the task
 * log. A form with a "Guidance" element wins, and its notes are logged only when they are not
 * blank. A form with only a "Result" element is a plain proceed-or-stop answer. Any other form
 * throws an ApplicationException.
 */
using System;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class GuidanceHelper
    {
        const string GuidedFailureResponse = "Guidance";
        const string NotesElementName = "Notes";

        public static GuidanceOutcome GetGuidanceFromInterruption(Interruption interruption, ITaskLog taskLog)
        {
            if (interruption.Form.ContainsElement(GuidedFailureResponse))
            {
                // Parsing ignores case, but a value that names no GuidanceOutcome member makes
                // Enum.Parse throw.
                var guidance = (GuidanceOutcome)Enum.Parse(typeof(GuidanceOutcome), (string)interruption.Form.GetCoercedValue(GuidedFailureResponse), true);
                var notes = (string?)interruption.Form.GetCoercedValue(NotesElementName);

                taskLog.Info($"Guidance received: {guidance}");
                if (!string.IsNullOrWhiteSpace(notes))
                    taskLog.Info($"Notes: {notes}");

                return guidance;
            }

            if (interruption.Form.ContainsElement("Result"))
            {
                var continuation = (string)interruption.Form.GetCoercedValue("Result");
                taskLog.Info("Response received: " + continuation);
                // The match is exact and case-sensitive: only "Proceed" gives Retry, and every
                // other value, including "proceed", gives Fail.
                return continuation == "Proceed" ? GuidanceOutcome.Retry : GuidanceOutcome.Fail;
            }

            throw new ApplicationException("Unexpected interruption type");
        }
    }
}
