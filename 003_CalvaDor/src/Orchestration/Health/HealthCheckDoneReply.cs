/*
 * Carries the result of one machine health check back to the requester: its SQUID, final state,
 * reported machine details and an error text.
 */
using Pipefish;

namespace CalvaDor.Orchestration.Health
{
    public class HealthCheckDoneReply : IMessage
    {
        public string Squid { get; set; }
        public TentacleHealthCheckState State { get; set; }
        public string MachineName { get; set; }
        public string RunningAs { get; set; }
        public string Version { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Error is null when MachineHealthChecker reports a completed check.
        /// </summary>
        public HealthCheckDoneReply(string squid, TentacleHealthCheckState state, string machineName, string runningAs, string version, string error)
        {
            Squid = squid;
            State = state;
            MachineName = machineName;
            RunningAs = runningAs;
            Version = version;
            Error = error;
        }
    }
}
