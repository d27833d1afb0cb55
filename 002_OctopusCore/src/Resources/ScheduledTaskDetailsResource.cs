/*
 * Message contract carrying the activity log tree for a scheduled task.
 */
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class ScheduledTaskDetailsResource : Resource
    {
        public ActivityLogTreeNode ActivityLog { get; set; }
    }
}
