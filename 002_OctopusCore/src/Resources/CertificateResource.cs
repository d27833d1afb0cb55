using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Certificates;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// A certificate as the API carries it: where it may be used (environments, tenants, tenant
/// tags), whether its data and password are set (never their values), and the details read from
/// the certificate itself, its root first and then each certificate of its chain.
/// </summary>
public class CertificateResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Notes { get; set; }

    public SensitiveValue? CertificateData { get; set; }

    public SensitiveValue? Password { get; set; }

    public CertificateFormat CertificateDataFormat { get; set; }

    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    public TenantedDeploymentMode TenantedDeploymentParticipation { get; set; }

    public ReferenceCollection<TenantId> TenantIds { get; set; } = new();

    public ReferenceCollection TenantTags { get; set; } = new();

    public DateTimeOffset? Archived { get; set; }

    public string? ReplacedBy { get; set; }

    public bool HasPrivateKey { get; set; }

    public bool IsExpired { get; set; }

    public string? Thumbprint { get; set; }

    public DateTimeOffset NotAfter { get; set; }

    public DateTimeOffset NotBefore { get; set; }

    public string? SubjectDistinguishedName { get; set; }

    public string? SubjectCommonName { get; set; }

    public string? SubjectOrganization { get; set; }

    public string? IssuerDistinguishedName { get; set; }

    public string? IssuerCommonName { get; set; }

    public string? IssuerOrganization { get; set; }

    public bool SelfSigned { get; set; }

    public int Version { get; set; }

    public string? SerialNumber { get; set; }

    public string? SignatureAlgorithmName { get; set; }

    public List<string> SubjectAlternativeNames { get; set; } = new();

    public List<X509Certificate> CertificateChain { get; set; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    /// <summary>
    /// One certificate of the chain, with fewer details than the root.
    /// </summary>
    public class X509Certificate
    {
        public string? Thumbprint { get; set; }

        public DateTimeOffset NotAfter { get; set; }

        public DateTimeOffset NotBefore { get; set; }

        public string? SubjectDistinguishedName { get; set; }

        public string? IssuerDistinguishedName { get; set; }

        public int Version { get; set; }

        public string? SerialNumber { get; set; }

        public string? SignatureAlgorithmName { get; set; }
    }
}
