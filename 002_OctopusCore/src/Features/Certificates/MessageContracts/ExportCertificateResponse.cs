/*
 * Message contract carrying an exported certificate as a file name and raw bytes; both are
 * required and set together by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class ExportCertificateResponse
{
    public ExportCertificateResponse(string fileName, byte[] certificateData)
    {
        FileName = fileName;
        CertificateData = certificateData;
    }

    protected ExportCertificateResponse() { }
    [Required] public string FileName { get; set; } = null!;
    [Required] public byte[] CertificateData { get; set; } = null!;
}
