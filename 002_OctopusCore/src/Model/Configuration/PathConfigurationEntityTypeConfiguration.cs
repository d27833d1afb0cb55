using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration;

/// <summary>
/// Maps PathConfiguration for relational storage, handing the JSON converter and comparer for its
/// JsonData payload to the shared configuration base class.
/// </summary>
class PathConfigurationEntityTypeConfiguration(
    JsonValueConverter<PathConfiguration.JsonData> converter,
    JsonValueComparer<PathConfiguration.JsonData> comparer)
    : ConfigurationEntityTypeConfiguration<PathConfiguration, PathConfiguration.JsonData>(converter, comparer);
