/*
 * Checks that the ASP.NET runtime for the running CLR is registered with IIS by running
 * aspnet_regiis.exe and searching its output for the runtime version string. If the tool is
 * missing, the check fails. If the version is absent, the failure carries the repair command and
 * the raw output. Any exception during the run lets the check pass.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Octopus.Manager.Server.PreReq
{
    public class AspNetPrerequisite : IPrerequisite
    {
        /// <summary>
        /// Taken from the running CLR's directory, so it targets the tool of the framework this
        /// process uses.
        /// </summary>
        readonly string pathToRegIis = Path.Combine(
                RuntimeEnvironment.GetRuntimeDirectory(),
                "aspnet_regiis.exe");

        public string StatusMessage => "Checking that ASP.NET 4.0 is registered with IIS...";

        public PrerequisiteCheckResult Check()
        {
            if (!File.Exists(pathToRegIis))
                return PrerequisiteCheckResult.Failed("Could not locate aspnet_regiis.exe");
            try
            {
                var systemVersion = RuntimeEnvironment.GetSystemVersion();
                const string arguments = "-lv";
                var Results = SilentProcessRunner.ExecuteCommand(pathToRegIis, arguments);
                if (!Results.Contains(systemVersion))
                    return PrerequisiteCheckResult.Failed(
                        "ASP.NET 4.0 does not appear to be registered with IIS. " +
                        "This happens when IIS is installed after the .NET framework. " +
                        "Please fix it by running the following command from an elevated command prompt:", "\"" + pathToRegIis + "\" -i",
                        null, null, $"{pathToRegIis} {arguments}{Environment.NewLine}{Results}");
            }
            catch
            {
                //Don't care. If we couldn't see what features are installed, then could/should just try to continue anyway.
            }
            return PrerequisiteCheckResult.Successful();
        }
    }
}
