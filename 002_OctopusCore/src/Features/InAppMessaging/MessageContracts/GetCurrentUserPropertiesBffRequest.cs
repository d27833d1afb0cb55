/*
 * Empty mediator request whose handler answers with the current user's properties.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.InAppMessaging.MessageContracts;

[MessageContract]
public class GetCurrentUserPropertiesBffRequest: IRequest<GetCurrentUserPropertiesBffRequest, GetCurrentUserPropertiesBffResponse>
{
}
