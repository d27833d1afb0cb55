/*
 * Lists configuration settings gathered from every registered IHasConfigurationSettings
 * contributor, for callers holding Permission.Any. Each contributor becomes one resource named by
 * its configuration set. ToResource keeps only the values flagged for the portal summary and masks
 * the sensitive ones. Sets left with no values are dropped, and the rest are sorted by set name.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ServerConfigurationSettingsListAction : CustomActionResponder<ServerConfigurationSettingsListAction>
    {
        static readonly OctopusJsonRegistration<IEnumerable<ServerConfigurationSettingsResource>> resourceResponse = CustomResponder.RegisterReturnedResponse<IEnumerable<ServerConfigurationSettingsResource>>();

        readonly IEnumerable<IHasConfigurationSettings> configurationSettingsContributors;

        public ServerConfigurationSettingsListAction(IEnumerable<IHasConfigurationSettings> configurationSettingsContributors)
        {
            this.configurationSettingsContributors = configurationSettingsContributors;
        }

        protected override Permission ActionLevelPermission => Permission.Any;

        protected override IResponseProvider ExecuteRegistered()
        {
            var settings = configurationSettingsContributors
                .Select(ToResource)
                .Where(x => x.ConfigurationValues.Any())
                .OrderBy(x => x.ConfigurationSet)
                .ToList();
            return resourceResponse.ReturnOctopusJson(this, settings);
        }

        ServerConfigurationSettingsResource ToResource(IHasConfigurationSettings c)
        {
            return new ServerConfigurationSettingsResource
            {
                ConfigurationSet = c.ConfigurationSetName,
                ConfigurationValues = c.GetConfigurationValues()
                    .Where(v => v.ShowInPortalSummary)
                    .Select(v => new ServerConfigurationValueResource
                        {
                            Key = v.Key, 
                            Value = v.IsSensitive ? "*******************" : v.Value,
                            Description = v.Description
                        })
                    .ToList()
            };
        }
    }
}
