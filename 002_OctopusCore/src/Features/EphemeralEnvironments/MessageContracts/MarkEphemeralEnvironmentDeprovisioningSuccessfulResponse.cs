/*
 * Empty reply that carries no data beyond the command's completion.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class MarkEphemeralEnvironmentDeprovisioningSuccessfulResponse
{
}
