/*
 * Guards Machine documents with one rule that only system administrators pass.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MachineRestriction : DocumentRestrictions<Machine>
    {
        public MachineRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<Machine>>();
        }
    }
}
