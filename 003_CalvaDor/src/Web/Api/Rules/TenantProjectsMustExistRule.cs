/*
 * Rejects a tenant save when a project key in its ProjectEnvironments map names no existing
 * project. After the resource is mapped onto the model and before it is stored, each key is
 * wrapped as a NamedId and passed to IdExistenceChecker. Any errors that come back are joined into
 * one bad-request veto.
 */
using System.Linq;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Rules
{
    public class TenantProjectsMustExistRule : PersistenceRule<Core.Model.Tenants.Tenant, Core.Resources.TenantResource>
    {
        public override string Description => "The projects in ProjectEnvironments must be valid ids";
        public IOctopusRelationalTransaction Transaction { get; set; }
        public IUnScopedPrincipalFactory PrincipalFactory { get; set; }

        protected override void AfterMapBeforeStore(Core.Model.Tenants.Tenant model, Core.Resources.TenantResource resource, ISpecialRuleContext context)
        {
            var idsToCheck = model.ProjectEnvironments.Select(pe => pe.Key).Select(id => new NamedId() { PropertyName = "ProjectEnvironments", Id = id}).ToList();
            // The id lookup runs through Transaction cast to a query executor and set to the
            // principal from PrincipalFactory.EnvironmentViewer().
            var missingIdErrors = IdExistenceChecker.GetMissingIdErrors(model, idsToCheck, ((IOctopusQueryExecutor)Transaction).As(PrincipalFactory.EnvironmentViewer()));
            if (missingIdErrors.Any())
            {
                // The missing-id errors are joined with "; " so that one message covers every
                // unknown key.
                var message = "One or more referenced projects do not exist: " + string.Join("; ", missingIdErrors);
                context.VetoResponse = ErrorResponse.BadRequest(message);
            }
        }
    }
}
