/*
 * Guards Mutex documents with a single rule that only system administrators pass.
 */
using Octopus.Core.Model.Clustering;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MutexRestriction : DocumentRestrictions<Mutex>
    {
        public MutexRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<Mutex>>();
        }
    }
}
