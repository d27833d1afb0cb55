/*
 * A singleton document recording the newest available version. A new instance gets a random
 * installation id from Guid.NewGuid, and the id has no public setter.
 */
using System;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model.Security
{
    public class UpgradeAvailability
    {
        public static string SingletonId = "upgradeavailability-global";

        public UpgradeAvailability()
        {
            InstallationId = Guid.NewGuid();
        }

        public string Id { get; private set; }

        public Guid InstallationId { get; private set; }

        public Version AvailableVersion { get; set; }
    }
}
