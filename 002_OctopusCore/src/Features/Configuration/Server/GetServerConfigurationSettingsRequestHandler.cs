/*
 * Builds the portal summary of server configuration settings from every injected settings provider
 * the caller may view. It first runs a document-type access assertion and filters providers
 * through the access checker. It then fetches each remaining provider's values and keeps only
 * those flagged for the portal summary, masking sensitive ones. Providers left with no values are
 * dropped, and the rest are sorted by configuration set name. Each provider becomes one resource
 * entry. The access filter is applied to a materialised list before any values are fetched, so
 * values are never read from providers the checker rejects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Server
{
    class GetServerConfigurationSettingsRequestHandler : IHandleRequest<GetServerConfigurationSettingsRequest, GetServerConfigurationSettingsResponse>
    {
        readonly IEnumerable<IConfigurationSettingsProvider> configurationSettingsContributors;
        readonly IAccessChecker<ConfigurationSetting> accessChecker;

        public GetServerConfigurationSettingsRequestHandler(IEnumerable<IConfigurationSettingsProvider> configurationSettingsContributors,
            IAccessChecker<ConfigurationSetting> accessChecker)
        {
            this.configurationSettingsContributors = configurationSettingsContributors;
            this.accessChecker = accessChecker;
        }

        public async Task<GetServerConfigurationSettingsResponse> Handle(GetServerConfigurationSettingsRequest request, CancellationToken cancellationToken)
        {
            // Values come from an async call per provider, so the filtered list is turned into an
            // async sequence; ToListAsync at the end drives the enumeration and supplies the token
            // the lambda receives.
            var result = await GetAccessibleConfigurationSettings()
                .ToAsyncEnumerable()
                .Select(async (c, ct) =>
                {
                    var config = await c.GetConfigurationValues(ct);
                    return new ServerConfigurationSettingsResource
                    {
                        ConfigurationSet = c.ConfigurationSetName,
                        ConfigurationValues = config
                            .Where(v => v.ShowInPortalSummary)
                            .Select(v => new ServerConfigurationValueResource
                            {
                                Key = v.Key,
                                Value = v.IsSensitive ? "*******************" : v.Value,
                                Description = v.Description
                            })
                            .ToList()
                    };
                })
                .Where(x => x.ConfigurationValues.Count > 0)
                .OrderBy(x => x.ConfigurationSet)
                .ToListAsync(cancellationToken);

            return new GetServerConfigurationSettingsResponse(result);
        }

        IEnumerable<IConfigurationSettingsProvider> GetAccessibleConfigurationSettings()
        {
            // Runs once, before any single provider is checked.
            accessChecker.AssertCanViewDocumentTypeInAnyPartition();
            // ToList evaluates CanView once per provider when this method is called. Each provider
            // is wrapped in a ConfigurationSetting so the checker can judge it by its Id, required
            // permission and hidden flag.
            return configurationSettingsContributors.Where(c => accessChecker.CanView(new ConfigurationSetting(c)).IsAllowed).ToList();
        }
    }
}
