/*
 * Empty message contract used as the response type of the delete registration command.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Orca.MessageContracts;

[MessageContract]
public class DeleteConnectionAgentRegistrationResponse
{
}
