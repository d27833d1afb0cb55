/*
 * Hands every access check on permission set requests, which are keyed by user Id, to the custom
 * PermissionSetRequestRestriction rather than to a conventional permission mapping.
 */
using Octopus.Core.Model.Server;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PermissionSetRequestDefinition : SystemDocumentRestrictionDefinition<PermissionSetRequest, UserId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<PermissionSetRequest, UserId> restrictionBuilder)
    {
        return restrictionBuilder.AddCustomRestriction<PermissionSetRequestRestriction>();
    }
}
