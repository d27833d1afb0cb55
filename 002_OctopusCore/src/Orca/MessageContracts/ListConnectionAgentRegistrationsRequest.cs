/*
 * Request message with no fields, so it applies no filter; the reply is a list of connection agent
 * registration resources.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Orca.MessageContracts;

[MessageContract]
[Experimental]
public class ListConnectionAgentRegistrationsRequest
    : IRequest<ListConnectionAgentRegistrationsRequest, IList<ConnectionAgentRegistrationResource>>
{
}
