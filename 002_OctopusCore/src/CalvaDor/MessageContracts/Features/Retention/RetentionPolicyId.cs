using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Retention;

/// <summary>
/// Holds the id of a retention policy as a string, compared without regard to case.
/// </summary>
public class RetentionPolicyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RetentionPolicyId(string value) : base(value)
    {
    }
}
