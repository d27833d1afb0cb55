/*
 * Registers WebPortalConfiguration with the shared configuration entity mapping, passing a JSON
 * value converter and comparer for its JsonColumn type through to the base class.
 */
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.WebPortal
{
    public class WebPortalConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<WebPortalConfiguration, WebPortalConfiguration.JsonColumn>
    {
        public WebPortalConfigurationEntityTypeConfiguration(JsonValueConverter<WebPortalConfiguration.JsonColumn> converter, JsonValueComparer<WebPortalConfiguration.JsonColumn> comparer) : base(converter, comparer)
        {
        }
    }
}
