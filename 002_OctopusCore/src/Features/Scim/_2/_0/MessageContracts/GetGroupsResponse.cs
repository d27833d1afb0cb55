/*
 * List reply whose resources are groups, each carrying its id.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetGroupsResponse : ScimListResponse<ScimGroupWithId>
    {
    }
}
