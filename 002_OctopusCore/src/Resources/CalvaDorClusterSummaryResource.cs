/*
 * Carries a cluster summary as an optional array of node summaries plus optional links.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    public class CalvaDorClusterSummaryResource
    {
        public CalvaDorNodeSummaryResource[]? Nodes { get; set; }

        public LinkCollection? Links { get; set; }
    }
}
