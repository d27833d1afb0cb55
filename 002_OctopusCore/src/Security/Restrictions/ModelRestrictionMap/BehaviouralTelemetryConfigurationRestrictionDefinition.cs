/*
 * Guards BehaviouralTelemetryConfiguration system documents with only the custom
 * ThrowingSystemDocumentRestriction for this type, and with no conventional permissions.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class BehaviouralTelemetryConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<BehaviouralTelemetryConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<BehaviouralTelemetryConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<BehaviouralTelemetryConfiguration>>();
        }
    }
}
