/*
 * Empty reply for a group patch; it carries no fields.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class ModifyGroupResponse
    {
    }
}
