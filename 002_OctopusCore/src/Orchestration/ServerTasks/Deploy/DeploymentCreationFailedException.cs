/*
 * A domain exception for a failed deployment creation. By default, fixed guidance on correcting
 * variables or the process and then retrying is appended to its message.
 */
using Octopus.Core.Model.Exceptions;
using static System.Environment;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

public class DeploymentCreationFailedException : DomainException
{
    public DeploymentCreationFailedException(string message, bool appendRemedy = true) : base(appendRemedy ? AppendRemedy(message) : message)
    {
        
    }
    
    private static string AppendRemedy(string message)
    {
        // Environment.NewLine starts each guidance sentence on its own line in the host's
        // line-ending style.
        return $"{message}{NewLine}Once you have corrected these problems you can try again.{NewLine}If the problem is related to a variable you will need to update the variables for this release or recreate the release for the changes to take effect.{NewLine}If the problem is related to the deployment process you will need to create a new release for the changes to take effect.";
    }
}
