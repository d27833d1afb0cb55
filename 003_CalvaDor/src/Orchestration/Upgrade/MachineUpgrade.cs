/*
 * Holds the upgrade record for one machine. Its id, logger, squid and endpoint come from the
 * constructor, while state, version, error and activity are settable afterwards.
 */
using System;
using Octopus.Platform.Deployment.Logging;

namespace CalvaDor.Orchestration.Upgrade
{
    public class MachineUpgrade
    {
        public MachineUpgrade(string id, LoggerReference logger, string squid, string endpoint)
        {
            Id = id;
            Logger = logger;
            Squid = squid;
            Endpoint = endpoint;
        }

        public string Id { get; set; }
        public LoggerReference Logger { get; set; }
        public string Squid { get; set; }
        public string Endpoint { get; set; }
        public MachineUpgradeState State { get; set; }
        public string Version { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// This value is nullable and stays null until something assigns it.
        /// </summary>
        public Guid? ActivityId { get; set; }
    }
}
