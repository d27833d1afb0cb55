using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// Holds the id of a approval as a string, compared without regard to case.
/// </summary>
public class ApprovalId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ApprovalId(string value) : base(value)
    {
    }
}
