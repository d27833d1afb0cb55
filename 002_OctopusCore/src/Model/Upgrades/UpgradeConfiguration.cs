/*
 * Holds the upgrade settings as one document, stored under the fixed SingletonId, with the upgrade
 * notification mode.
 */
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Upgrades
{
    public class UpgradeConfiguration : IId
    {
        public static string SingletonId = "upgrades";

        public string Id { get; set; }
        public UpgradeNotificationMode NotificationMode { get; set; }
    }
}
