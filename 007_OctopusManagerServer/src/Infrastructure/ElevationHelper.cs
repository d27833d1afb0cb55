/*
 * Tells whether the current process runs as an administrator and, if not, starts a new copy of the
 * entry executable through the Windows UAC elevation prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Infrastructure
{
    [SupportedOSPlatform("windows")]
    public static class ElevationHelper
    {
        public static bool IsElevated
        {
            get
            {
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static void Elevate(IEnumerable<string> args)
        {
            try
            {
                // The arguments are joined with single spaces; the runas verb needs shell
                // execution, which shows the UAC prompt, and the new process is not waited for.
                var startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().FullProcessPath(),
                    string.Join(" ", args))
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };

                using (var process = new Process {StartInfo = startInfo})
                    process.Start();
            }
            catch (Exception ex)
            {
                // Any start failure, such as a declined prompt, is thrown again with guidance and
                // the original as inner exception.
                throw new Exception("Failed to restart as an elevated process. The CalvaDor Manager requires elevated privileges on this server. Please check your user account is a member of the Administrator group on this server, and answer 'YES' to any Windows UAC prompts.", ex);
            }
        }
    }
}
