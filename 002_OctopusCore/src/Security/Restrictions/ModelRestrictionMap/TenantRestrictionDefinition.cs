/*
 * Builds the tenant restrictions from four parts joined with And. First comes a conventional rule
 * that checks TenantView, TenantEdit and TenantDelete scoped to the tenant's own id and leaves
 * create open. Next comes the custom TenantedProjectPermissionProtectionRestriction. Then an
 * unscoped rule leaves everything open except create, which needs TenantCreate. Last comes the
 * custom CreateTenantedProjectPermissionProtectionRestriction.
 */
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TenantRestrictionDefinition : SpaceDocumentRestrictionDefinition<Tenant, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Tenant, string> registrationSetup)
        {
            // Example: deleting Tenants-1 needs a TenantDelete grant whose tenant scope covers
            // Tenants-1, while creating a tenant needs TenantCreate regardless of scope.
            return registrationSetup
                .AddConventionalRestriction(convention => convention.View(Permission.TenantView)
                                                         .Edit(Permission.TenantEdit)
                                                         .CreateIsUnrestricted()
                                                         .Delete(Permission.TenantDelete),
                                                       scoping => scoping.Tenant(m => m.Id))
                .And()
                .AddCustomRestriction<TenantedProjectPermissionProtectionRestriction>()
                .And()
                .AddConventionalRestriction(convention => convention.ViewIsUnrestricted()
                                                         .EditIsUnrestricted()
                                                         .Create(Permission.TenantCreate)
                                                         .DeleteIsUnrestricted(),
                                                       scoping => scoping.NotScoped())
                .And()
                .AddCustomRestriction<CreateTenantedProjectPermissionProtectionRestriction>();
        }
    }
}
