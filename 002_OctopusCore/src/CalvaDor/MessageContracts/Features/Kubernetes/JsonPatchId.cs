using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Holds the id of a json patch as a string, compared without regard to case.
/// </summary>
public class JsonPatchId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public JsonPatchId(string value) : base(value)
    {
    }
}
