using System;
using System.IO;

namespace Octopus.Manager.Server.PreReq
{
    /// <summary>
    /// The server runs scripts with Windows PowerShell, so it must be installed.
    /// </summary>
    public class PowerShellPrerequisite : IPrerequisite
    {
        public string StatusMessage => "Checking that Windows PowerShell is installed...";

        public PrerequisiteCheckResult Check()
        {
            var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(powerShell))
                return PrerequisiteCheckResult.Failed("Windows PowerShell was not found at " + powerShell + ". Please install Windows PowerShell before continuing.");

            try
            {
                var output = SilentProcessRunner.ExecuteCommand(powerShell, "-NoLogo -NoProfile -NonInteractive -Command \"$PSVersionTable.PSVersion.Major\"");
                if (!int.TryParse(output.Trim(), out _))
                    return PrerequisiteCheckResult.Failed("Windows PowerShell did not start as expected.", null, null, null, output);
            }
            catch (Exception ex)
            {
                return PrerequisiteCheckResult.Failed("Windows PowerShell could not be started: " + ex.Message);
            }

            return PrerequisiteCheckResult.Successful();
        }
    }
}
