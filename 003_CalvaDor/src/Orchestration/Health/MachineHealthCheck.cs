/*
 * Holds the outcome of one machine health check: its status, version, error and description, with
 * the id and description set at construction.
 */
using System;
using Octopus.Core.Model.Environments;

namespace CalvaDor.Orchestration.Health
{
    public class MachineHealthCheck
    {
        public MachineHealthCheck(string id, string description)
        {
            Id = id;
            Description = description;
        }

        public string Id { get; set; }
        public MachineStatus State { get; set; }

        public string Version { get; set; }
        public string Error { get; set; }

        public string Description { get; set; }
    }
}
