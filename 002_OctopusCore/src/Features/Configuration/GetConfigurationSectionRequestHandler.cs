/*
 * Serves a read of one configuration section's metadata through the mediator. The caller must be
 * allowed to view configuration settings in some partition. The registered provider whose id
 * matches the request is then found, and its metadata is returned.
 */
using System.Linq;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration;

class GetConfigurationSectionRequestHandler(IEnumerable<IConfigurationSettingsProvider> configProviders, IAccessChecker<ConfigurationSetting> accessChecker)
   : IHandleRequest<GetConfigurationSectionRequest, GetConfigurationSectionResponse>
{
    public async Task<GetConfigurationSectionResponse> Handle(GetConfigurationSectionRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // This check runs before the lookup, so a caller without view rights fails here whether or
        // not the id exists.
        accessChecker.AssertCanViewDocumentTypeInAnyPartition<ConfigurationSetting>();

        var id = request.Id;

        // The match ignores case, so "Smtp" finds "smtp". No match throws DomainException, and two
        // matching providers make SingleOrDefault throw.
        var setting = configProviders
            .SingleOrDefault(c => string.Equals(c.Id, id.Value, StringComparison.OrdinalIgnoreCase)) ??
                      throw new DomainException($"Could not find a configuration set matching id {id}.");

        var metadata = ConfigHelper.GetMetadata(setting);

        return new GetConfigurationSectionResponse(metadata);
    }
}
