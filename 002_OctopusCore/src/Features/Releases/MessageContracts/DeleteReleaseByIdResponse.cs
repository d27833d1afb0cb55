/*
 * Empty reply confirming a release deletion; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class DeleteReleaseByIdResponse
    {
        public DeleteReleaseByIdResponse()
        {
        }
    }
}
