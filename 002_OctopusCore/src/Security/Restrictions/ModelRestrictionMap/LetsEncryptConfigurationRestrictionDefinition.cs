/*
 * Limits the Let's Encrypt configuration system document, keyed by string, to the builder's
 * SystemAdministratorsOnly rule, the same rule applied to licenses.
 */
using Octopus.Core.Model.LetsEncrypt;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class LetsEncryptConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<LetsEncryptConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<LetsEncryptConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
