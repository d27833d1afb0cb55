/*
 * Response contract carrying one ServerDocumentCounts object, supplied through the constructor and
 * marked Required so the contract treats it as mandatory.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerDocumentCountsResponse
{
    public GetServerDocumentCountsResponse(ServerDocumentCounts serverDocumentCounts)
    {
        ServerDocumentCounts = serverDocumentCounts;
    }

    [Required]
    public ServerDocumentCounts ServerDocumentCounts { get; set; }
}
