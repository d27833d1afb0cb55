/*
 * Declares the access rule for the system-level default retention configuration document, whose
 * modification the builder limits to system administrators.
 */
using Octopus.Core.Model.Configuration;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RetentionConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<RetentionDefaultConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<RetentionDefaultConfiguration, string> restrictionBuilder)
            => restrictionBuilder.SystemAdministratorsOnlyCanModify();
    }
}
