/*
 * Sends a script and its variables to a Tentacle's job service as a job, then blocks while the
 * poller waits for that job's ticket to finish. A reported failure becomes an
 * ActivityFailedException.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using CalvaDor.Proxies;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Deploy
{
    public class ScriptRunner : IScriptRunner
    {
        private readonly IClientBroker<IJobService> jobService;
        private readonly IJobPoller poller;

        public ScriptRunner(IClientBroker<IJobService> jobService, IJobPoller poller)
        {
            this.jobService = jobService;
            this.poller = poller;
        }

        public void RunScript(MachineEndpoint tentacleEndpoint, string script, IEnumerable<Variable> variables, IActivityLog log)
        {
            log.DebugFormat("Running script against tentacle {0}", tentacleEndpoint);
            // ToList evaluates the variable sequence once, before the request is sent.
            var request = new ScriptRequest { Script = script, Variables = variables.ToList() };
            var ticket = jobService.Call(tentacleEndpoint, service => service.RunScript(request));
            // Only Completed or Failed come back from the poller. A lost ticket throws inside
            // PollUntilJobHasFinished, so it never reaches the check below.
            var success = poller.PollUntilJobHasFinished(tentacleEndpoint, ticket, log);
            if (!success)
            {
                throw new ActivityFailedException("Running script on the Tentacle failed.");
            }
        }
    }
}
