/*
 * Request message with no fields that asks for the Let's Encrypt configuration.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{
    [MessageContract]
    public class GetLetsEncryptConfigurationRequest : IRequest<GetLetsEncryptConfigurationRequest, GetLetsEncryptConfigurationResponse>, ISystemScoped
    {
    }
}
