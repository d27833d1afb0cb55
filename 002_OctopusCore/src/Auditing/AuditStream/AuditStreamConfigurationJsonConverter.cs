/*
 * Reads and writes IAuditStreamConfiguration polymorphically. The value of its Type property picks
 * the concrete class from three mapped entries: OpenTelemetry, SumoLogic and Splunk. The
 * OpenTelemetry class is given as the default type.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Auditing.AuditStream;

public class AuditStreamConfigurationJsonConverter : InheritedClassConverter<IAuditStreamConfiguration, AuditStreamConfigurationType>
{
    protected override string TypeDesignatingPropertyName => nameof(IAuditStreamConfiguration.Type);

    protected override Type DefaultType => typeof(OpenTelemetryAuditStreamConfiguration);

    protected override IDictionary<AuditStreamConfigurationType, Type> DerivedTypeMappings => AuditStreamConfigurationTypeMappings;

    /// <summary>
    /// The table is static, so every converter instance shares it, and each enum value maps to
    /// exactly one configuration class.
    /// </summary>
    static readonly IDictionary<AuditStreamConfigurationType, Type> AuditStreamConfigurationTypeMappings = new Dictionary<AuditStreamConfigurationType, Type> {
        { AuditStreamConfigurationType.OpenTelemetry, typeof(OpenTelemetryAuditStreamConfiguration) },
        { AuditStreamConfigurationType.SumoLogic, typeof(SumoLogicAuditStreamConfiguration) },
        { AuditStreamConfigurationType.Splunk, typeof(SplunkAuditStreamConfiguration) }
    };
}
