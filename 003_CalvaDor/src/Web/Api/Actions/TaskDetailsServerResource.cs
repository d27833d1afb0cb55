/*
 * A data shape for task details, holding the task, its activity log tree, the physical log size
 * and its progress.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Logging;
using Octopus.Core.Resources;
using System;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskDetailsServerResource : Resource
    {
        public TaskResource Task { get; set; }
        public IList<ActivityLogTreeNode> ActivityLogs { get; set; }
        public long PhysicalLogSize { get; set; }
        public TaskProgress Progress { get; set; }
    }
}
