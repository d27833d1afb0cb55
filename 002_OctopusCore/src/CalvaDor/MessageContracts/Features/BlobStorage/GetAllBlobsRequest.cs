/*
 * System-scoped request carrying only the extension's id; the reply is GetAllBlobsResponse, and
 * the protected constructor exists for deserializers.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// Reads every blob an extension stored.
/// </summary>
[MessageContract]
public class GetAllBlobsRequest : IRequest<GetAllBlobsRequest, GetAllBlobsResponse>, ISystemScoped
{
    protected GetAllBlobsRequest()
    {
    }

    public GetAllBlobsRequest(string extensionId)
    {
        ExtensionId = extensionId;
    }

    [Required]
    public string ExtensionId { get; set; } = default!;
}
