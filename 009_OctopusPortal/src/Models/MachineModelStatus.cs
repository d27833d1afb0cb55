/*
 * Lists the five statuses a machine model can report.
 */
namespace Octopus.Portal.Models
{
    public enum MachineModelStatus
    {
        Online,
        Offline,
        Unknown,
        NeedsUpgrade,
        Disabled
    }
}
