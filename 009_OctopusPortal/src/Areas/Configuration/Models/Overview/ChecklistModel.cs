/*
 * Data for a setup checklist: sources, machines, and more than one user.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Overview
{
    public class ChecklistModel
    {
        public bool HasAddedSources { get; set; }
        public bool HasSetupMachines { get; set; }
        public bool HasMoreThanOneUser { get; set; }
    }
}
