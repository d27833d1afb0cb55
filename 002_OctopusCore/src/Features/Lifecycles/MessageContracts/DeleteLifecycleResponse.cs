/*
 * Empty result returned for DeleteLifecycleCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class DeleteLifecycleResponse
    {
        public DeleteLifecycleResponse()
        {
        }
    }
}
