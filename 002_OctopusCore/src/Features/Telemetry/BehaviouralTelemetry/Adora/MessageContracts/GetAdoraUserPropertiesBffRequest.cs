/*
 * Marks an empty mediator request whose reply is GetAdoraUserPropertiesBffResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Adora.MessageContracts;

[MessageContract]
public class GetAdoraUserPropertiesBffRequest : IRequest<GetAdoraUserPropertiesBffRequest, GetAdoraUserPropertiesBffResponse>
{    
}
