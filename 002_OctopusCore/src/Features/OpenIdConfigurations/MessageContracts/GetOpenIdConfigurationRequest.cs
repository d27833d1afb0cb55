/*
 * A request message with no fields, answered with a GetOpenIdConfigurationResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.OpenIdConfigurations.MessageContracts
{
    [MessageContract]
    public class GetOpenIdConfigurationRequest : IRequest<GetOpenIdConfigurationRequest, GetOpenIdConfigurationResponse>, IRequestMessageContract, ISystemScoped
    {
    }
}
