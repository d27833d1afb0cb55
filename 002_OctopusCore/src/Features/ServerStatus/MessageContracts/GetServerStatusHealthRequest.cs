/*
 * Empty system-scoped request contract, typed through IRequest to produce a
 * GetServerStatusHealthResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Get the current status of CalvaDor cluster settings.")]
public class GetServerStatusHealthRequest : IRequest<GetServerStatusHealthRequest, GetServerStatusHealthResponse>, ISystemScoped
{
}
