using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Configuration.Certificates;

/// <summary>
/// Holds the id of a certificate configuration as a string, compared without regard to case.
/// </summary>
public class CertificateConfigurationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public CertificateConfigurationId(string value) : base(value)
    {
    }
}
