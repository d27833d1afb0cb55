/*
 * Declares two restriction definitions for signing keys keyed by SigningKeyId. One grants view,
 * edit, create and delete to holders of ConfigureServer. The other hands every operation to system
 * configurators.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// The conventional form: each operation is checked against ConfigureServer individually.
    /// </summary>
    public class SigningKeyRestrictionDefinition : SystemDocumentRestrictionDefinition<SigningKey, SigningKeyId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SigningKey, SigningKeyId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.ConfigureServer)
                                                                                         .Edit(Permission.ConfigureServer)
                                                                                         .Create(Permission.ConfigureServer)
                                                                                         .Delete(Permission.ConfigureServer));
        }
    }

    /// <summary>
    /// The builder shorthand form: one call limits every operation on the same record type to
    /// system configurators.
    /// </summary>
    public class SigningKeyRestrictionMap : SystemDocumentRestrictionDefinition<SigningKey, SigningKeyId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SigningKey, SigningKeyId> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }
}
