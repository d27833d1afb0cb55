using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Holds the id of a manifest as a string, compared without regard to case.
/// </summary>
public class ManifestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ManifestId(string value) : base(value)
    {
    }
}
