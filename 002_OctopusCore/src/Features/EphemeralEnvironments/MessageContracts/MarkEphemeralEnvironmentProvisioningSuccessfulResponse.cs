/*
 * Empty reply with an explicit public parameterless constructor and no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class MarkEphemeralEnvironmentProvisioningSuccessfulResponse
{
    public MarkEphemeralEnvironmentProvisioningSuccessfulResponse()
    {
    }
}
