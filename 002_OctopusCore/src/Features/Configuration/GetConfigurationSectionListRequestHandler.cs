/*
 * Answers a request for the list of configuration sections the caller may see. Handle narrows the
 * injected providers with GetAvailableConfigProviders and turns the remaining ones into sorted
 * section summaries via ConfigHelper. It wraps the summaries in a resource collection whose Self
 * link is the configuration index route and whose Template link is the template route.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration;

class GetConfigurationSectionListRequestHandler :
    IHandleRequest<GetConfigurationSectionListRequest, GetConfigurationSectionListResponse>
{
    private readonly IEnumerable<IConfigurationSettingsProvider> configProviders;
    private readonly IAccessChecker<ConfigurationSetting> accessChecker;

    public GetConfigurationSectionListRequestHandler(IEnumerable<IConfigurationSettingsProvider> configProviders,
        IAccessChecker<ConfigurationSetting> accessChecker)
    {
        this.configProviders = configProviders;
        this.accessChecker = accessChecker;
    }

    public async Task<GetConfigurationSectionListResponse> Handle(GetConfigurationSectionListRequest request,
        CancellationToken cancellationToken)
    {
        // The handler does no asynchronous work; awaiting a completed task only lets the method
        // keep its async signature.
        await Task.CompletedTask;

        var configurationRoutes = Route.Api.ForSystem().Configuration;
        var resources = new ResourceCollection<ConfigurationSection>(new ConfigHelper(GetAvailableConfigProviders()!)
                .GetMetadata(),
            LinkCollection
                .Self(configurationRoutes.Index)
                .Add("Template", configurationRoutes.Template));

        return new(resources);
    }

    /// <summary>
    /// First asserts through the access checker that the caller may view this document type in some
    /// partition. It then keeps only providers that are not hidden and that the checker allows
    /// viewing one by one, and returns them as a list.
    /// </summary>
    List<IConfigurationSettingsProvider> GetAvailableConfigProviders()
    {
        // Ensure they have the permission
        accessChecker.AssertCanViewDocumentTypeInAnyPartition();
        return configProviders
            .Where(c =>
            {
                // Each provider is wrapped in a ConfigurationSetting because both the hidden flag
                // and the per-item access check are evaluated on that type.
                var config = new ConfigurationSetting(c);
                return !config.IsHidden && accessChecker.CanView(config).IsAllowed;
            })
            .ToList();
    }
}
