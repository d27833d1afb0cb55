/*
 * Scopes MachinePolicy documents with MachinePolicyView, MachinePolicyEdit, MachinePolicyCreate
 * and MachinePolicyDelete in the four scoped permission positions.
 */
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MachinePolicyRestriction : DocumentRestrictions<MachinePolicy>
    {
        public MachinePolicyRestriction()
        {
            AddScopedRestriction(
                Permission.MachinePolicyView,
                Permission.MachinePolicyEdit,
                Permission.MachinePolicyCreate,
                Permission.MachinePolicyDelete
                );
        }
    }
}
