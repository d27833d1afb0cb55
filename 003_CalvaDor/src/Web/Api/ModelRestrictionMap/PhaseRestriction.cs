/*
 * Generic map for any Phase subtype. It registers only ShouldNeverExecuteRestriction, with no
 * scope properties or permission set.
 */
using Octopus.Core.Model.Lifecycles;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class PhaseRestriction<TPhase> : DocumentRestrictions<TPhase>
        where TPhase : Phase
    {
        public PhaseRestriction()
        {
            Add<ShouldNeverExecuteRestriction<TPhase>>();
        }
    }
}
