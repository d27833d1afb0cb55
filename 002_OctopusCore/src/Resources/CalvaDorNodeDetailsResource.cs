/*
 * Message contract for one node's details: the constructor puts the node id in the inherited Id
 * and records its count of running tasks.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class CalvaDorNodeDetailsResource : Resource
    {
        public CalvaDorNodeDetailsResource()
        {
        }

        public CalvaDorNodeDetailsResource(string calvaDorNodeId, int runningTasks)
        {
            Id = calvaDorNodeId;
            RunningTasks = runningTasks;
        }

        public int RunningTasks { get; set; }
    }
}
