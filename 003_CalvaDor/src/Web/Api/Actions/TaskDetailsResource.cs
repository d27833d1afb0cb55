/*
 * Carries the task details response: the mapped task, its activity log trees, the stored log size
 * in storage and the computed progress, along with the links from Resource.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Logging;
using Octopus.Core.Resources;
using Octopus.Data.Resources;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskDetailsResource : Resource
    {
        public TaskResource Task { get; set; }
        public IList<ActivityLogTreeNode> ActivityLogs { get; set; }
        public long PhysicalLogSize { get; set; }
        public TaskProgress Progress { get; set; }
    }
}
