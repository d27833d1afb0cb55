/*
 * VariableSet documents get NoRestrictions, the single entry registered for the type.
 */
using Octopus.Core.Model.Variables;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class VariableSetRestriction : DocumentRestrictions<VariableSet>
    {
        public VariableSetRestriction()
        {
            Add<NoRestrictions<VariableSet>>();
        }
    }
}
