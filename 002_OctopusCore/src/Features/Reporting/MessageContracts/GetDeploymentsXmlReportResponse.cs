/*
 * Response returning only the id of the blob that holds the written XML report, for the caller to
 * fetch.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Reporting.MessageContracts;

[MessageContract]
public class GetDeploymentsXmlReportResponse
{
    public GetDeploymentsXmlReportResponse(BlobId resultBlobId)
    {
        ResultBlobId = resultBlobId;
    }

    [Required]
    public BlobId ResultBlobId { get; set; }
}
