/*
 * Lets anyone view the telemetry configuration document, but requires AdministerSystem to edit,
 * create or delete it. The rule is a single conventional one with no custom checks, so reading the
 * settings is never blocked.
 */
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class TelemetryConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<TelemetryConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TelemetryConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.AddConventionalRestriction(conventions =>
            conventions.ViewIsUnrestricted()
                .Edit(Permission.AdministerSystem)
                .Create(Permission.AdministerSystem)
                .Delete(Permission.AdministerSystem));
    }
}
