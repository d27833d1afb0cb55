/*
 * Registers only OnlySystemConfiguratorsCanModifyDataRestriction for DeletedSpace documents, the
 * same single rule used for authentication and built-in repository configuration.
 */
using Octopus.Core.Model.Spaces;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeletedSpaceRestrictions : DocumentRestrictions<DeletedSpace>
    {
        public DeletedSpaceRestrictions()
        {
            Add<OnlySystemConfiguratorsCanModifyDataRestriction<DeletedSpace>>();
        }
    }
}
