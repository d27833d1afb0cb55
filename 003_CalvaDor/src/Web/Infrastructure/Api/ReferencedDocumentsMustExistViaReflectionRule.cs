/*
 * A persistence rule that, after mapping and before storing, rejects a write whose resource refers
 * to ids that do not exist. It gathers the resource's referenced ids and has IdExistenceChecker
 * look them up through the transaction, seen as the environment viewer principal. If any are
 * missing, it vetoes with a bad-request response that joins the errors with "; ". The other hooks
 * do nothing.
 */
using System.Linq;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ReferencedDocumentsMustExistViaReflectionRule : IPersistenceRule
    {
        public string Description
        {
            get { return ""; }
        }

        public IOctopusRelationalTransaction Transaction { get; set; }
        public IUnScopedPrincipalFactory PrincipalFactory { get; set; }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
            // With a null resource there is nothing to check, so the write is never vetoed here.
            if (resource == null) return;

            var referencedIds = ReferencedDocumentsConvention.GetAllReferencedIdsForResource(resource);
            var errors = IdExistenceChecker.GetMissingIdErrors(model, referencedIds, Transaction.As(PrincipalFactory.EnvironmentViewer()));

            if (errors.Any())
            {
                var error = "One or more referenced resources do not exist: " + string.Join("; ", errors);
                context.VetoResponse = ErrorResponse.BadRequest(error);
            }
        }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
        }
    }
}
