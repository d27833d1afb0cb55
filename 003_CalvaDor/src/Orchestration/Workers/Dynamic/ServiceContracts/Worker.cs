/*
 * Holds only settable properties for a worker record in the dynamic worker service contracts: ids,
 * host name, port, state, thumbprint, type, and the ProvisionedAt and TimeToDie times.
 */
using System;

namespace CalvaDor.Orchestration.Workers.Dynamic.ServiceContracts
{
    public class Worker
    {
        public string Id { get; set; }
        public string HostName { get; set; }
        public string InstanceName { get; set; }
        public int Port { get; set; }
        public WorkerState State { get; set; }
        public string Thumbprint { get; set; }
        public string Type { get; set; }
        public DateTime ProvisionedAt { get; set; }
        public DateTime TimeToDie { get; set; }
    }
}
