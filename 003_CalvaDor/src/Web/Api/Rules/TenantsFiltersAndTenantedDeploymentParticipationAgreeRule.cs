/*
 * Makes an item's tenanted-deployment mode agree with its tenant links before the resource is
 * mapped. An Untenanted request that still lists tenant ids or tags is moved to a tenanted mode. A
 * Tenanted request with neither is vetoed. The fix-up runs first, so a request that was moved
 * already has links and passes the second check.
 */
using System.Linq;
using Octopus.Core.Model.Tenants;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TenantsFiltersAndTenantedDeploymentParticipationAgreeRule :
        PersistenceRule<IParticipateInTenantedDeployments, IParticipateInTenantedDeployments>
    {
        public override string Description => "TenantedDeploymentParticipation and tenant filters should not be in conflict";

        protected override void BeforeMap(IParticipateInTenantedDeployments model, IParticipateInTenantedDeployments resource,
            ISpecialRuleContext context)
        {
            if (resource.TenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted)
            {
                if (resource.TenantIds.Any() || resource.TenantTags.Any())
                {
                    // Example: the resource is Untenanted with one TenantId. If the stored model's
                    // mode is anything but Untenanted, that mode is kept. Otherwise, when the
                    // model is null (on create) or Untenanted, the mode becomes Tenanted.
                    resource.TenantedDeploymentParticipation =
                        model != null && model.TenantedDeploymentParticipation != TenantedDeploymentMode.Untenanted
                            ? model.TenantedDeploymentParticipation
                            : TenantedDeploymentMode.Tenanted;
                }
            }

            // Only the resource's own lists count here, so tenants already on the stored model do
            // not satisfy this check.
            if (resource.TenantedDeploymentParticipation == TenantedDeploymentMode.Tenanted &&
                !resource.TenantIds.Any() && !resource.TenantTags.Any())
            {
                context.VetoResponse = ErrorResponse.BadRequest(
                    "You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, "
                    + "or use tenant tags to associate it indirectly with any matching tenants.");
            }
        }
    }
}
