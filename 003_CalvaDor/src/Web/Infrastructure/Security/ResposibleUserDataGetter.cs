/*
 * Supplies an interruption's ResponsibleUserId as the value that the restriction data store keeps
 * from before a modification.
 */
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class ResposibleUserDataGetter : IRestrictionDataGetter<Interruption, string>
    {
        public string FetchData(Interruption model)
        {
            return model.ResponsibleUserId;
        }
    }
}
