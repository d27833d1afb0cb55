/*
 * Maps SigningKeyConfiguration and its JsonData through the shared configuration entity mapping,
 * adding nothing of its own.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Signing;

internal class SigningKeyConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<SigningKeyConfiguration, SigningKeyConfiguration.JsonData>
{
    /// <summary>
    /// The JSON converter and comparer are passed unchanged to the base class.
    /// </summary>
    public SigningKeyConfigurationEntityTypeConfiguration(
        JsonValueConverter<SigningKeyConfiguration.JsonData> converter,
        JsonValueComparer<SigningKeyConfiguration.JsonData> comparer
    ) : base(converter, comparer)
    {
    }
}
