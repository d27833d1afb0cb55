/*
 * Message contract returned after a system report is generated; it carries only the blob
 * identifier of the produced file, and the Required attribute marks that identifier as mandatory
 * in the contract.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = $"A response containing the result of an" +
                               $" {nameof(GenerateSystemReportCommand)}." +
                               $"This response contains the {nameof(ResultBlobId)} which can be" +
                               $" used to retrieve a system report file using the GetBlobCommand.")]
public class GenerateSystemReportResponse
{
    public GenerateSystemReportResponse(BlobId resultBlobId)
    {
        ResultBlobId = resultBlobId;
    }

    [Required]
    public BlobId ResultBlobId { get; set; }
}
