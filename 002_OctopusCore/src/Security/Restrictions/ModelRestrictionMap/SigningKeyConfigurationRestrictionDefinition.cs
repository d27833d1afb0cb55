/*
 * Requires ConfigureServer to view, edit, create or delete the system-level signing key
 * configuration record.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SigningKeyConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<SigningKeyConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SigningKeyConfiguration, string> restrictionBuilder)
        {
            // With one permission for all four operations, anyone who can read the configuration
            // can also replace or remove it, and no one else can read it.
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions.View(Permission.ConfigureServer)
                                                                                           .Edit(Permission.ConfigureServer)
                                                                                           .Create(Permission.ConfigureServer)
                                                                                           .Delete(Permission.ConfigureServer));
        }
    }
}
