/*
 * Whether a scheduled trigger filter runs at a set time or continuously.
 */
namespace Octopus.Core.UpgradeScripts.Helpers;

public enum ScheduledTriggerFilterRunType
{
    ScheduledTime = 0,
    Continuously = 1
}
