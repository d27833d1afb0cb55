/*
 * Builds and reads the response form of a server task interruption.
 * SetupManualInterventionInterruptionForm adds an instructions paragraph, a notes text area and a
 * submit button group. After submission, IsApproved, GetNotes and GetGuidance read coerced values
 * back under the same field names. GetGuidance checks for a "Guidance" field first and falls back
 * to the "Result" field, logging what it found. The constants are the only link between setup and
 * readers, so changing one name breaks the match.
 */
using Octopus.Core.Model.Forms;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Model.ServerTasks;

public static class InterruptionExtensionMethods
{
    const string ManualInterventionResultFieldName = "Result";
    const string GuidedFailureResponse = "Guidance";
    const string NoteFieldName = "Notes";
    const string OkButtonName = "Proceed";
    const string CancelButtonName = "Abort";
    const string InstructionsName = "Instructions";
    /// <summary>
    /// Returns null when the form has no "Result" element or it holds no value. The result is true
    /// only for an exact, case-sensitive match with "Proceed", so "Abort", "proceed" or any other
    /// text gives false.
    /// </summary>
    public static bool? IsApproved(this Interruption interruption)
    {
        if (!interruption.Form.ContainsElement(ManualInterventionResultFieldName))
            return null;
        var result = interruption.Form.GetCoercedValue(ManualInterventionResultFieldName)?.ToString();
        if (result == null)
            return null;

        return result.Equals(OkButtonName);
    }

    public static string? GetNotes(this Interruption interruption)
    {
        if (!interruption.Form.ContainsElement(NoteFieldName))
            return null;
        return interruption.Form.GetCoercedValue(NoteFieldName)?.ToString();
    }

    public static void SetupManualInterventionInterruptionForm(this Interruption interruption, string instructions)
    {
        // This single false value marks the paragraph as non-secure and sets
        // shouldBeIgnoredOnCapture to false for the notes and buttons, so both are captured.
        const bool secureFieldCaptureNeeded = false;
        interruption.Form.AddElement(InstructionsName, new Paragraph(instructions, secureFieldCaptureNeeded));

        interruption.Form.AddElement(NoteFieldName, new TextArea(NoteFieldName), shouldBeIgnoredOnCapture: secureFieldCaptureNeeded);
        
        // The button group is stored under "Result", and its submitted value is later compared
        // with "Proceed", the Ok button's name.
        interruption.Form.AddElement(ManualInterventionResultFieldName, new SubmitButtonGroup(
                                     [
                                         new Button(CancelButtonName, ButtonType.Cancel, CancelButtonName, isCancelButton: true),
                                         new Button(OkButtonName, ButtonType.Ok)
                                     ]), 
                                     shouldBeIgnoredOnCapture: secureFieldCaptureNeeded);
    }

    public static GuidanceOutcome GetGuidance(this Interruption interruption, ITaskLog taskLog)
    {
        if (interruption.Form.ContainsElement(GuidedFailureResponse))
        {
            var guidanceResponse = interruption.Form.GetCoercedValue(GuidedFailureResponse)?.ToString();

            if (guidanceResponse == null)
                throw new ArgumentException("Guidance response is missing");
            
            // The parse ignores case, so "proceed" yields GuidanceOutcome.Proceed. Text that names
            // no member makes Enum.Parse throw ArgumentException.
            var guidance = (GuidanceOutcome) Enum.Parse(typeof(GuidanceOutcome), guidanceResponse, true);
            var notes = interruption.Form.GetCoercedValue(NoteFieldName)?.ToString();

            taskLog.Info($"Guidance received: {guidance}");
            if (!string.IsNullOrWhiteSpace(notes))
            {
                taskLog.Info("Notes: " + notes);
            }

            return guidance;
        }
        if (interruption.Form.ContainsElement(ManualInterventionResultFieldName))
        {
            var responseName = interruption.Form.GetCoercedValue(ManualInterventionResultFieldName)?.ToString();
            taskLog.Info("Response received: " + responseName);
            // This is an ordinal, case-sensitive comparison, so a null response or anything other
            // than "Proceed" falls through to Abort.
            if (responseName == OkButtonName)
                return GuidanceOutcome.Proceed;
            return GuidanceOutcome.Abort;
        }

        // Reached only when the form has neither a "Guidance" nor a "Result" element.
        throw new ApplicationException("Unexpected interruption type");
    }
}
