/*
 * Lists the steps of one project that use a resource, naming the project by name, slug and id and
 * each step by name and id.
 */
using System.Collections.Generic;

namespace Octopus.Core.Resources.Accounts
{
    public class StepUsage
    {
        public StepUsage()
        {
            // Starts as an empty list so steps can be added straight away.
            Steps = new List<StepUsageEntry>();
        }

        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        public string ProjectId { get; set; }
        public ICollection<StepUsageEntry> Steps { get; set; }
    }
    
    public class StepUsageEntry
    {
        public string StepName { get; set; }
        public string StepId { get; set; }
    }
}
