/*
 * Empty response contract for a machine policy delete; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class DeleteMachinePolicyResponse
    {
    }
}
