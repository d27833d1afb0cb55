/*
 * Carries no data; sending it asks for the current signing key configuration, which comes back in
 * GetSigningKeyConfigurationResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Signing.MessageContracts
{
    [MessageContract]
    public class GetSigningKeyConfigurationRequest : IRequest<GetSigningKeyConfigurationRequest, GetSigningKeyConfigurationResponse>, ISystemScoped
    { }
}
