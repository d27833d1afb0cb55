using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration.Server;

/// <summary>
/// Maps ServerConfiguration for relational storage, handing the JSON converter and comparer for its
/// JsonData payload to the shared configuration base class.
/// </summary>
class ServerConfigurationEntityTypeConfiguration(
    JsonValueConverter<ServerConfiguration.JsonData> converter,
    JsonValueComparer<ServerConfiguration.JsonData> comparer)
    : ConfigurationEntityTypeConfiguration<ServerConfiguration, ServerConfiguration.JsonData>(converter, comparer);
