using System;

namespace CalvaDor.MessageContracts.Features.Configuration.Certificates;

/// <summary>
/// The server's own certificate as the API returns it: its name, thumbprint and signature
/// algorithm, and who changed it last.
/// </summary>
public class CertificateConfigurationResource : Resource
{
    public string Name { get; set; } = default!;

    public string Thumbprint { get; set; } = default!;

    public string? SignatureAlgorithm { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
