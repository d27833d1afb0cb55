/*
 * Holds a logger reference, a list of machine checks and the timeout for contacting machines.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Deployment.Logging;

namespace CalvaDor.Orchestration.Health
{
    public class HealthCheckOrchestrationState
    {
        public LoggerReference Logger { get; set; }
        public List<MachineHealthCheck> Machines { get; set; }
        public TimeSpan MachineContactTimeout { get; set; }
    }
}
