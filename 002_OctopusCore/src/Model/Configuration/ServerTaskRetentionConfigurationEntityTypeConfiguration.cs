using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration;

/// <summary>
/// Maps ServerTaskRetentionConfiguration for relational storage, handing the JSON converter and
/// comparer for its JsonData payload to the shared configuration base class.
/// </summary>
class ServerTaskRetentionConfigurationEntityTypeConfiguration(
    JsonValueConverter<ServerTaskRetentionConfiguration.JsonData> converter,
    JsonValueComparer<ServerTaskRetentionConfiguration.JsonData> comparer)
    : ConfigurationEntityTypeConfiguration<ServerTaskRetentionConfiguration, ServerTaskRetentionConfiguration.JsonData>(converter, comparer);
