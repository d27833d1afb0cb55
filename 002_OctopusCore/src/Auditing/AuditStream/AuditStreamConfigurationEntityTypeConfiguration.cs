/*
 * Maps AuditStreamConfiguration through the shared configuration mapping. The injected converter
 * and comparer store and compare its JsonData as one JSON value.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Auditing.AuditStream;

class AuditStreamConfigurationEntityTypeConfiguration(
    JsonValueConverter<AuditStreamConfiguration.JsonData> converter,
    JsonValueComparer<AuditStreamConfiguration.JsonData> comparer) : ConfigurationEntityTypeConfiguration<AuditStreamConfiguration, AuditStreamConfiguration.JsonData>(converter, comparer);
