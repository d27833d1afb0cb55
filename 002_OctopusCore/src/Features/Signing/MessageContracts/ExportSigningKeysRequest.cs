/*
 * Experimental request and response contracts for exporting signing keys. The request takes an
 * optional issuer and an optional flag for including expired keys, both nullable. The response
 * returns the export as zip file bytes plus a file name, both marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Signing.MessageContracts;

[Experimental]
[MessageContract]
public class ExportSigningKeysRequest : IRequest<ExportSigningKeysRequest, ExportSigningKeysResponse>
{
    [Optional]
    public string? Issuer { get; set; }

    [Optional]
    public bool? IncludeExpiredKeys { get; set; }
}

[Experimental]
[MessageContract]
public class ExportSigningKeysResponse
{
    protected ExportSigningKeysResponse()
    {
    }

    public ExportSigningKeysResponse(byte[] zipFileContents, string fileName)
    {
        ZipFileContents = zipFileContents;
        FileName = fileName;
    }

    [Required]
    public byte[] ZipFileContents { get; set; }
    [Required]
    public string FileName { get; set; }
}
