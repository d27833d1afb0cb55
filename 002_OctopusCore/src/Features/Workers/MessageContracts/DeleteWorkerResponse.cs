/*
 * Empty reply confirming that a delete command finished, carrying no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class DeleteWorkerResponse
    {
        public DeleteWorkerResponse()
        {
        }
    }
}
