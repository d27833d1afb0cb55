/*
 * VariableDeclaration documents are covered only by ShouldNeverExecuteRestriction, the single
 * restriction registered for the type.
 */
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class VariableDeclarationRestriction : DocumentRestrictions<VariableDeclaration>
    {
        public VariableDeclarationRestriction()
        {
            Add<ShouldNeverExecuteRestriction<VariableDeclaration>>();
        }
    }
}
