/*
 * Persistence rule that clears the whole auth cache when saving a tenant changes its set of
 * connected projects. BeforeMap records the projects before the resource is mapped onto the model.
 * AfterCommit compares that record with the model's projects after the commit, through the shared
 * ConnectedProjectsModifiedDetector.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class InvalidateAuthCacheWhenConnectedProjectsChanges : PersistenceRule<Tenant, TenantResource>
    {
        public override string Description => "Invalidates the auth cache when the connected projects for a tenant changes";

        public IAuthCache AuthCache { get; set; }
        public ConnectedProjectsModifiedDetector ConnectedProjectsModifiedDetector { get; set; }

        protected override void BeforeMap(Tenant model, TenantResource resource, ISpecialRuleContext context)
        {
            // A null model counts as having no connected projects, so any projects after the
            // commit register as a change.
            var unmodifiedConnectedProjects = model == null ? new ReferenceCollection() : model.ProjectIds;
            ConnectedProjectsModifiedDetector.StoreUnmodifiedConnectedProjects(unmodifiedConnectedProjects);
        }

        protected override void AfterCommit(Tenant model, TenantResource resource, ISpecialRuleContext context)
        {
            var newConnectedProjects = resource == null ? new ReferenceCollection() : model.ProjectIds;
            if(ConnectedProjectsModifiedDetector.AreConnectedProjectsModified(newConnectedProjects))
            {
                AuthCache.InvalidateAll();
            }
        }
    }
}
