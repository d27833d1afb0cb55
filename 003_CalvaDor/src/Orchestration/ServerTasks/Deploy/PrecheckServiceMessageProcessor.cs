/*
 * Builds execution target details from service messages emitted during a precheck. The
 * bootstrapper name and the operating system details come from the first matching message of each
 * kind. With no operating system message, only the bootstrapper name is filled in. A version that
 * can't be parsed is logged as a warning and left unset, and the other fields are still filled.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using NCrontab.Advanced.Extensions;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class PrecheckServiceMessageProcessor : IPrecheckServiceMessageProcessor
    {
        public ExecutionTargetDetails Process(IReadOnlyList<ServiceMessage> serviceMessages, ITaskLog taskLog)
        {
            // Null when no bootstrapper message was sent.
            var details = new ExecutionTargetDetails
            {
                BootstrapperName = serviceMessages.FirstOrDefault(m => m.Name == BootstrapperServiceMessages.BootstrapperUsed.MessageName)?.GetValue(BootstrapperServiceMessages.BootstrapperUsed.BootstrapperNameProperty)
            };
            var osMessage = serviceMessages.FirstOrDefault(m => m.Name == BootstrapperServiceMessages.OperatingSystem.MessageName);
            if (osMessage == null)
                return details;

            SetOperatingSystemProperties(details, osMessage, taskLog);

            return details;
        }

        static void SetOperatingSystemProperties(ExecutionTargetDetails details, ServiceMessage osMessage, ITaskLog taskLog)
        {
            var majorVersionString = osMessage.GetValue(BootstrapperServiceMessages.OperatingSystem.MajorVersionProperty);
            var minorVersionString = osMessage.GetValue(BootstrapperServiceMessages.OperatingSystem.MinorVersionProperty);
            // The version is set only when both parts are non-blank; a blank major or minor skips
            // it without any warning.
            if (!majorVersionString.IsNullOrWhiteSpace() && !minorVersionString.IsNullOrWhiteSpace())
            {
                try
                {
                    // int.Parse throws on non-numeric or out-of-range text, e.g. "10" and "x"; the
                    // catch-all turns that into a warning, and the remaining properties are still
                    // set.
                    var majorVersion = int.Parse(majorVersionString);
                    var minorVersion = int.Parse(minorVersionString);
                    details.SetOperatingSystemVersion(majorVersion, minorVersion);
                }
                catch
                {
                    taskLog.WarnFormat("Received OSVersion {0}.{1}, which could not be parsed", majorVersionString, minorVersionString);
                }
            }

            details.OperatingSystemName = osMessage.GetValue(BootstrapperServiceMessages.OperatingSystem.OperatingSystemNameProperty);
            details.Architecture = osMessage.GetValue(BootstrapperServiceMessages.OperatingSystem.ArchitectureProperty);
            // True only when the value parses as a boolean true, case-insensitively; a missing
            // value or text such as "yes" gives false.
            details.SupportsSetSid = bool.TryParse(osMessage.GetValue(BootstrapperServiceMessages.OperatingSystem.SetSidAvailable), out var setSid) && setSid;
        }
    }
}
