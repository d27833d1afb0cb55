/*
 * Lets principals holding TelemetryView read telemetry file documents, while edits, creation and
 * deletion are left to the system alone, so users can only inspect these files.
 */
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TelemetryFileDocumentRestriction : SystemDocumentRestrictionDefinition<TelemetryFileDocument, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TelemetryFileDocument, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions.View(Permission.TelemetryView)
                .OnlySystemCanEdit()
                .OnlySystemCanCreate()
                .OnlySystemCanDelete());
        }
    }
}
