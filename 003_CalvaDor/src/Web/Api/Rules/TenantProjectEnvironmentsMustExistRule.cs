/*
 * After a tenant is mapped, gathers every environment id across its project environment lists and
 * checks that each one exists. The check runs through the transaction acting as an
 * environment-viewer principal. Any missing ids are reported in a single bad-request veto.
 */
using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Rules
{
    public class TenantProjectEnvironmentsMustExistRule : PersistenceRule<Tenant, TenantResource>
    {
        public override string Description => "The environment ids in ProjectEnvironments must be valid ids";

        public IOctopusRelationalTransaction Transaction { get; set; }
        public IUnScopedPrincipalFactory PrincipalFactory { get; set; }

        protected override void AfterMapBeforeStore(Tenant model, TenantResource resource, ISpecialRuleContext context)
        {
            // Distinct makes a shared environment get checked once, so P1:[E1, E2] and P2:[E1]
            // give E1 and E2. Each id is tagged with the ProjectEnvironments property name.
            var allReferencedIds = model.ProjectEnvironments
                .SelectMany(pe => pe.Value)
                .Distinct()
                .Select(id => new NamedId { PropertyName = nameof(model.ProjectEnvironments), Id = id })
                .ToList();

            // The lookup runs under the principal from PrincipalFactory.EnvironmentViewer rather
            // than the transaction's own.
            var idErrors = IdExistenceChecker.GetMissingIdErrors(
                    model,
                    allReferencedIds,
                    Transaction.As(PrincipalFactory.EnvironmentViewer()));
            if (idErrors.Any())
            {
                var error = "One or more referenced environments do not exist: " + string.Join("; ", idErrors);
                context.VetoResponse = ErrorResponse.BadRequest(error);
            }
        }
    }
}
