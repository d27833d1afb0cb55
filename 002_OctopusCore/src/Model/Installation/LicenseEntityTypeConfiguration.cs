/*
 * Wires License to its JsonData column by handing the injected JSON converter and comparer to the
 * shared configuration base.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Installation;

class LicenseEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<License, License.JsonData>
{
    public LicenseEntityTypeConfiguration(JsonValueConverter<License.JsonData> converter, JsonValueComparer<License.JsonData> comparer) : base(converter, comparer)
    {
    }
}
