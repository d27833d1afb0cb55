/*
 * A parameterless request for all configuration sections, answered by
 * GetConfigurationSectionListResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    [MessageContract]
    public class GetConfigurationSectionListRequest : IRequest<GetConfigurationSectionListRequest, GetConfigurationSectionListResponse>,
                                                      ISystemScoped
    {
    }
}
