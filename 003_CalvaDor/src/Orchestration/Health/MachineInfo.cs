/*
 * Pairs a machine with its display description and the child logger planned for its check.
 */
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Documents.Model.Environments;

namespace CalvaDor.Orchestration.Health
{
    internal class MachineInfo
    {
        public Machine Machine { get; set; }
        public string Description { get; set; }
        public LoggerReference Logger { get; set; }
    }
}
