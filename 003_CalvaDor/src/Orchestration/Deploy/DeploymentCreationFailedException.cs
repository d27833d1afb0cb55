/*
 * Exception for a failed deployment creation. Unless the caller passes appendRemedy as false, the
 * message is followed by three lines that tell the user to correct the problems and say when a
 * variable update or a new release is needed.
 */
using System;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentCreationFailedException : Exception
    {
        public DeploymentCreationFailedException(string message, bool appendRemedy = true) : base(appendRemedy ? AppendRemedy(message) : message)
        {
        }

        private static string AppendRemedy(string message)
        {
            return message + Environment.NewLine +
                "Once you have corrected these problems you can try again." + Environment.NewLine +
                "If the problem is related to a variable you will need to update the variables for this release or recreate the release for the changes to take effect." + Environment.NewLine +
                "If the problem is related to the deployment process you will need to create a new release for the changes to take effect.";
        }
    }
}
