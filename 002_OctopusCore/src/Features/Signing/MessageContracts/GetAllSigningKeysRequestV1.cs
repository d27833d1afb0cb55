/*
 * Experimental paged request for all signing keys, with its response. Skip and Take are nullable
 * and optional, satisfy IOptionalPaginationRequest, and carry the pagination validator and
 * description attributes. The response wraps the signing key resources in a required array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Signing.MessageContracts;

[Experimental]
[MessageContract]
public class GetAllSigningKeysRequestV1 : IRequest<GetAllSigningKeysRequestV1, GetAllSigningKeysResponseV1>, IOptionalPaginationRequest
{
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

[Experimental]
[MessageContract]
public class GetAllSigningKeysResponseV1
{
    protected GetAllSigningKeysResponseV1()
    {
    }

    public GetAllSigningKeysResponseV1(SigningKeyResource[] signingKeys)
    {
        this.SigningKeys = signingKeys;
    }

    [Required]
    public SigningKeyResource[] SigningKeys { get; set; }
}
