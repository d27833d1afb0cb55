/*
 * Exception for a failed deployment creation; by default its message gets extra lines telling the
 * user to retry once the problems are fixed, and when the release must be updated or recreated.
 */
using System;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class DeploymentCreationFailedException : Exception
    {
        /// <summary>
        /// Pass appendRemedy false to keep the message exactly as given.
        /// </summary>
        public DeploymentCreationFailedException(string message, bool appendRemedy = true)
            : base(appendRemedy ? AppendRemedy(message) : message)
        {
        }

        static string AppendRemedy(string message)
        {
            return message + Environment.NewLine +
                   "Once you have corrected these problems you can try again." + Environment.NewLine +
                   "If the problem is related to a variable you will need to update the variables for this release or recreate the release for the changes to take effect." +
                   Environment.NewLine +
                   "If the problem is related to the deployment process you will need to create a new release for the changes to take effect.";
        }
    }
}
