using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration;

/// <summary>
/// Maps RetentionDefaultConfiguration for relational storage, handing the JSON converter and
/// comparer for its JsonData payload to the shared configuration base class.
/// </summary>
class RetentionDefaultConfigurationEntityTypeConfiguration(
    JsonValueConverter<RetentionDefaultConfiguration.JsonData> converter,
    JsonValueComparer<RetentionDefaultConfiguration.JsonData> comparer)
    : ConfigurationEntityTypeConfiguration<RetentionDefaultConfiguration, RetentionDefaultConfiguration.JsonData>(converter, comparer);
