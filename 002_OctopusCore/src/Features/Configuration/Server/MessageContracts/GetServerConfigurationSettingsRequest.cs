/*
 * A field-less, system-scoped request for the portal summary of server configuration settings.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    [MessageContract]
    public class GetServerConfigurationSettingsRequest : IRequest<GetServerConfigurationSettingsRequest, GetServerConfigurationSettingsResponse>, ISystemScoped
    {
    }
}
