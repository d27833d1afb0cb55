/*
 * Writes one ONLINE or OFFLINE line for each health result, then fails the activity if any result
 * carries an error, so the whole list is logged before the failure is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Health
{
    public class LogSummaryActivity : Activity<LogSummaryActivity.Message>
    {
        public class Message : ActivityMessage
        {
            public IList<TentacleHealth> HealthResults { get; set; }
        }

        public override System.Threading.Tasks.Task Execute(Message message)
        {
            return StartNew(() =>
            {               
                Log.Info("Health results:");

                foreach (var health in message.HealthResults)
                {
                    // A null Error marks a successful check, whose Health supplies the version,
                    // machine name and account. Offline entries print only the URI.
                    if (health.Error == null)
                    {
                        Log.InfoFormat(" - ONLINE:  {0}, running version {1} on machine {2} as {3}", health.TentacleUri, health.Health.Version, health.Health.MachineName, health.Health.RunningAs);
                    }
                    else
                    {
                        Log.InfoFormat(" - OFFLINE: " + health.TentacleUri);
                    }
                }

                // Failing after the loop, not inside it, keeps the remaining results in the log.
                // An empty list logs only the header and succeeds.
                if (message.HealthResults.Any(x => x.Error != null))
                {
                    throw new ActivityFailedException("One or more Tentacles were not online. Please see the output log for details.");
                }
            });
        }
    }
}
