/*
 * Request with no fields that asks for the Platform Hub connection and is answered with a
 * GetPlatformHubConnectionBffResponse.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetPlatformHubConnectionBffRequest : IRequest<GetPlatformHubConnectionBffRequest, GetPlatformHubConnectionBffResponse>,
                                                  IRequestMessageContract
{
}
