/*
 * Reports logged errors to Raygun only when upgrade checks and usage statistics are both allowed.
 * The constructor reads that setting once; when it is off, no client is created and every write
 * returns at once. Only Fatal or Error events that carry an exception are sent, in the background.
 */
using System.Collections.Generic;
using Autofac.Core;
using Mindscape.Raygun4Net;
using Octopus.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Configuration.UpgradeCheck;

namespace CalvaDor.Orchestration.Logging
{
    public class RaygunLogAppender : ILogAppender
    {
        readonly bool enabled;
        readonly RaygunClient client;

        public RaygunLogAppender(IUpgradeCheckConfiguration upgradeCheck)
        {
            // This is read only at construction, so later configuration changes do not affect an
            // existing instance.
            enabled = upgradeCheck.AllowCheckingForUpgrades && upgradeCheck.IncludeUsageStatisticsWhenCheckingForUpgrades;

            if (!enabled)
            {
                return;
            }

            client = new RaygunClient("YOUR_RAYGUN_API_KEY");
            client.SendingMessage += (sender, args) =>
            {
                args.Message.Details.MachineName = null; //never include the machine name
            }; 
            // Raygun unwraps Autofac resolution exceptions and reports their inner exceptions
            // instead.
            client.AddWrapperExceptions(typeof(DependencyResolutionException));
        }

        public void WriteEvent(LogEvent logEvent)
        {
            if (!enabled || client == null) return;
            if(logEvent.Category == LogCategory.Fatal || logEvent.Category == LogCategory.Error)
            {
                // A Fatal or Error event with no exception attached is dropped.
                if (logEvent.Error != null)
                {
                    SendToRaygun(logEvent);
                }
            }
        }

        public void WriteEvents(IList<LogEvent> logEvents)
        {
            foreach (var logEvent in logEvents)
            {
                WriteEvent(logEvent);
            }
        }

        public void Flush()
        {
            
        }

        void SendToRaygun(LogEvent logEvent)
        {
            client.SendInBackground(logEvent.Error);
        }
    }
}
