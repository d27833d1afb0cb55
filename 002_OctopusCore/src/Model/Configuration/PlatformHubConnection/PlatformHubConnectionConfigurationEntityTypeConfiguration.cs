using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration.PlatformHubConnection;

/// <summary>
/// Maps PlatformHubConnectionConfiguration for relational storage, handing the JSON converter and
/// comparer for its JsonData payload to the shared configuration base class.
/// </summary>
public class PlatformHubConnectionConfigurationEntityTypeConfiguration(
    JsonValueConverter<PlatformHubConnectionConfiguration.JsonData> converter,
    JsonValueComparer<PlatformHubConnectionConfiguration.JsonData> comparer)
    : ConfigurationEntityTypeConfiguration<PlatformHubConnectionConfiguration, PlatformHubConnectionConfiguration.JsonData>(converter, comparer);
