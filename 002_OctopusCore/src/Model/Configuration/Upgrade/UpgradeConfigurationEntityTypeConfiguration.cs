using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration.Upgrade;

/// <summary>
/// Maps UpgradeConfiguration for relational storage, handing the JSON converter and comparer for
/// its JsonColumn payload to the shared configuration base class.
/// </summary>
class UpgradeConfigurationEntityTypeConfiguration(
    JsonValueConverter<UpgradeConfiguration.JsonColumn> converter,
    JsonValueComparer<UpgradeConfiguration.JsonColumn> comparer)
    : ConfigurationEntityTypeConfiguration<UpgradeConfiguration, UpgradeConfiguration.JsonColumn>(converter, comparer);
