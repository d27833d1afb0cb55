/*
 * Sets the rule for the gRPC certificate configuration document, which is kept at system level.
 * Viewing carries no permission, while editing, creating and deleting each need AdministerSystem.
 * The document is keyed by a plain string id and has no scoping.
 */
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class GrpcCertificateConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<GrpcCertificateConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISystemRestrictionBuilder<GrpcCertificateConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions =>
                    conventions
                        .ViewIsUnrestricted()
                        .Edit(Permission.AdministerSystem)
                        .Create(Permission.AdministerSystem)
                        .Delete(Permission.AdministerSystem));
    }
}
