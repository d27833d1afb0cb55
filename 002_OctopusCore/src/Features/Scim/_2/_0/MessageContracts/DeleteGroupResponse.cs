/*
 * Empty reply marking a finished group deletion; it holds no fields.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class DeleteGroupResponse
    {
    }
}
