/*
 * Waits for a job on a Tentacle to finish by asking the job service for the ticket's status every
 * two seconds. Completed returns true and Failed returns false, each after logging the Tentacle
 * output. Unknown throws, because the ticket no longer exists there. Any other state is logged and
 * polling goes on.
 */
using System;
using System.Threading;
using Octopus.Core.Model;
using CalvaDor.Proxies;
using Octopus.Shared;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Deploy
{
    public class JobPoller : IJobPoller
    {
        private readonly IClientBroker<IJobService> jobService;

        public JobPoller(IClientBroker<IJobService> jobService)
        {
            this.jobService = jobService;
        }

        public bool PollUntilJobHasFinished(MachineEndpoint endpoint, JobTicket ticket, IActivityLog log)
        {
            log.Debug("Checking Tentacle status...");

            // There is no timeout or retry limit. The loop only ends on Completed, Failed,
            // Unknown, or an exception thrown by the call itself.
            while (true)
            {
                // The sleep comes before every check, so even a job that finishes at once costs at
                // least two seconds.
                Thread.Sleep(2000);
                var status = jobService.Call(endpoint, (service => service.CheckStatus(ticket)));

                switch (status.State)
                {
                    case JobQueueState.Failed:
                        log.OverwritePrevious()
                            .Error("Running job on the tentacle failed:");
                        // A null log is written as an empty string so the message still forms.
                        log.Info("Tentacle output follows:" + Environment.NewLine + Environment.NewLine + (status.Log ?? ""));
                        return false;
                    case JobQueueState.AwaitingExecution:
                        log.OverwritePrevious().Info("Job queued, the Tentacle must be busy. Please wait...");
                        break;
                    case JobQueueState.Completed:
                        log.OverwritePrevious().Info("Job successful. Tentacle output follows: " + Environment.NewLine + (status.Log ?? ""));
                        return true;
                    case JobQueueState.Unknown:
                        throw new ActivityFailedException(string.Format("The job '{0}' was not found on the Tentacle. The Tentacle was probably restarted during the deployment.", ticket.Reference));
                    case JobQueueState.Running:
                    // Running and any state not listed here keep polling and show the output so
                    // far.
                    default:
                        log.OverwritePrevious()
                            .Info("Job executing, intermediate Tentacle output follows: " + Environment.NewLine + (status.Log ?? ""));
                        break;
                }
            }
        }
    }
}
