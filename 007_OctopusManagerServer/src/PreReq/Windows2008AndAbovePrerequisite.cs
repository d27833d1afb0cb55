/*
 * Prerequisite that fails with a message when the operating system's major version is below 6, and
 * passes otherwise.
 */
using System;

namespace Octopus.Manager.Server.PreReq
{
    public class Windows2008AndAbovePrerequisite : IPrerequisite
    {
        public Windows2008AndAbovePrerequisite()
        {
            StatusMessage = "Checking for Windows Server 2008 or above...";
        }

        public string StatusMessage { get; private set; }
        public PrerequisiteCheckResult Check()
        {
            // Major version 6 is the Windows Vista and Server 2008 family, so any earlier Windows
            // fails here.
            if (Environment.OSVersion.Version.Major < 6)
            {
                return PrerequisiteCheckResult.Failed("CalvaDor requires Windows Server 2008 or above.");
            }

            return PrerequisiteCheckResult.Successful();
        }
    }
}
