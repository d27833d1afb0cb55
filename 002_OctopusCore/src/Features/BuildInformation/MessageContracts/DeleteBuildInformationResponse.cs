/*
 * Empty response to a DeleteBuildInformationCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class DeleteBuildInformationResponse
    {
    }
}
