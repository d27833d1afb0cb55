/*
 * Domain exception for a failed runbook run creation. Unless appendRemedy is false, the message is
 * followed by guidance on correcting variables or the runbook process and recreating the snapshot.
 */
using System;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

public class RunbookRunCreationFailedException : DomainException
{
    public RunbookRunCreationFailedException(string message, bool appendRemedy = true) : base(appendRemedy ? AppendRemedy(message) : message)
    {
    }

    static string AppendRemedy(string message)
    {
        // The parts are joined with Environment.NewLine, so the line breaks follow the host
        // platform's convention.
        string remedyText = $"{message}{Environment.NewLine}Once you have corrected these problems you can try again.{Environment.NewLine}If the problem is related to a variable you will need to update the variables for this snapshot or recreate the snapshot for the changes to take effect.{Environment.NewLine}If the problem is related to the runbook process you will need to create a new snapshot for the changes to take effect.";

        return remedyText;
    }
}
