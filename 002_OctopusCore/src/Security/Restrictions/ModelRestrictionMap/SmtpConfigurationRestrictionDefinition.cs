/*
 * Hands every access decision for the system-wide SMTP configuration document to the builder's
 * SystemConfiguratorsOnly preset, so no per-operation permissions are listed here.
 */
using Octopus.Core.Model.Smtp;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SmtpConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<SmtpConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SmtpConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }
}
