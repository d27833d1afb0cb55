/*
 * Empty system-scoped request contract, typed through IRequest to produce a
 * GetServerDocumentCountsResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Get counts of all document types on the server")]
public class GetServerDocumentCountsRequest : IRequest<GetServerDocumentCountsRequest, GetServerDocumentCountsResponse>, ISystemScoped
{
}
