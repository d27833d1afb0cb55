/*
 * Empty reply to a bulk build information delete; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class BulkDeleteBuildInformationResponse
    {
    }
}
