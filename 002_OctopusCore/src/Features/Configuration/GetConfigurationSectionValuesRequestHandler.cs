/*
 * Returns the current values of one configuration section. The provider with the requested id is
 * found first. The caller's view rights are then checked against that specific setting, and the
 * provider's resource is returned.
 */
using System.Linq;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration;

class GetConfigurationSectionValuesRequestHandler(
    IEnumerable<IConfigurationSettingsProvider> providers,
    IAccessChecker<ConfigurationSetting> accessChecker)
    : IHandleRequest<GetConfigurationSectionValuesRequest, GetConfigurationSectionValuesResponse>
{
    public async Task<GetConfigurationSectionValuesResponse> Handle(GetConfigurationSectionValuesRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var id = request.Id;

        var settings = providers.SingleOrDefault(p => string.Equals(p.Id, id.Value, StringComparison.OrdinalIgnoreCase)) ??
                       throw new DomainException($"Could not find a configuration set matching id {id}.");
        // Unlike the metadata handler, the check runs after the lookup and wraps the found
        // provider. An unknown id therefore raises DomainException before any permission check.
        accessChecker.AssertCanView(new ConfigurationSetting(settings));

        var resource = settings.GetResource();

        return new GetConfigurationSectionValuesResponse(resource);
    }
}
