/*
 * List reply whose resources are users, each carrying its id.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetUsersResponse : ScimListResponse<ScimUserWithId>
    {
    }
}
