/*
 * Lists the statuses shown for a machine, including one for machines that need an upgrade.
 */
namespace Octopus.Portal.Models.Variables
{
    public enum MachineModelStatus
    {
        Online,
        Offline,
        Unknown,
        NeedsUpgrade
    }
}
