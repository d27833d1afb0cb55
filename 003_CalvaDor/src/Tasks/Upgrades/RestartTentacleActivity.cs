/*
 * Asks a Tentacle to upgrade itself with a one-way job call, then polls its health service until
 * it answers or five minutes pass. The first non-null health result is stored in message.Result
 * and ends the activity; if none arrives in time it throws. Communication errors are swallowed
 * throughout, since the service is expected to be unreachable while it restarts. Cancellation is
 * checked before polling and after each sleep.
 */
using System;
using System.ServiceModel;
using Octopus.Core.Model;
using CalvaDor.Proxies;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Time;
using Task = System.Threading.Tasks.Task;

namespace CalvaDor.Tasks.Upgrades
{
    public class RestartTentacleActivity : Activity<RestartTentacleActivity.Message>
    {
        readonly IClientBroker<IJobService> jobService;
        readonly IClientBroker<IHealthService> healthService;
        readonly IClock clock;
        readonly ISleep sleep;

        public RestartTentacleActivity(
            IClientBroker<IJobService> jobService,
            IClientBroker<IHealthService> healthService, 
            IClock clock,
            ISleep sleep)
        {
            this.jobService = jobService;
            this.healthService = healthService;
            this.clock = clock;
            this.sleep = sleep;
        }

        public override Task Execute(Message message)
        {
            return StartNew(() =>
            {
                Log.Info("Restarting the Tentacle agent service");
                try
                {
                    // A communication failure may come from the call inside the callback or from
                    // the broker itself, so both are ignored.
                    jobService.CallOneWay(message.MachineToRestart, jobs =>
                    {
                        try
                        {
                            jobs.Upgrade();
                        }
                        catch (CommunicationException)
                        {
                        }
                    });
                }
                catch (CommunicationException)
                {
                }

                EnsureNotCanceled();

                var now = clock.GetUtcTime();
                var timeoutAt = now.AddMinutes(5);
                // The clock is read again only at the end of each pass, so one last check can run
                // past the deadline; a pass that starts at 4:58 sleeps three seconds and checks at
                // 5:01.
                while (now < timeoutAt)
                {
                    sleep.For(3000);
                    EnsureNotCanceled();
                    Log.Info("Checking to see if the Tentacle agent service has restarted yet...");
                    try
                    {
                        // Result stays null when either catch swallows the error, which keeps the
                        // loop going.
                        message.Result = healthService.Call(message.MachineToRestart, service =>
                        {
                            try
                            {
                                return service.CheckHealth();
                            }
                            catch (CommunicationException)
                            {
                                // Swallow it; we expect this to be offline for a few seconds and to throw exceptions
                                return null;
                            }
                        });
                    }
                    catch (CommunicationException)
                    {
                        // Swallow it; we expect this to be offline for a few seconds and to throw exceptions
                    }

                    if (message.Result != null)
                    {
                        Log.Info("The Tentacle agent service is responding. Current version: " + message.Result.Version);
                        return;
                    }
                    
                    Log.Info("The Tentacle agent service is still offline. Checking again in 5 seconds.");
                    now = clock.GetUtcTime();
                }

                // Thrown inside the StartNew body, so it faults the task that Execute returns.
                throw new Exception(string.Format("The Tentacle '{0}' does not appear to have restarted after having been upgraded. Please perform a 'Check health' task from the Environments page.", message.MachineToRestart));
            });
        }

        public class Message : ActivityMessage
        {
            public MachineEndpoint MachineToRestart { get; set; }
            public HealthResult Result { get; set; }
        }
    }
}
