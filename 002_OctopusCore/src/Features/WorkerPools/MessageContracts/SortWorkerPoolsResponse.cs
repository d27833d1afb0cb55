/*
 * Empty response for a worker pool sort command; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class SortWorkerPoolsResponse
    {
        public SortWorkerPoolsResponse()
        {
        }
    }
}
