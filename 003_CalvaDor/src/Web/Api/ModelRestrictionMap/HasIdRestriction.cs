/*
 * Registers ShouldNeverExecuteRestriction as the only restriction for the HasId base type.
 */
using Octopus.Core.Model;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class HasIdRestriction : DocumentRestrictions<HasId>
    {
        public HasIdRestriction()
        {
            Add<ShouldNeverExecuteRestriction<HasId>>();
        }
    }
}
