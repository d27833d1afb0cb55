/*
 * A string tiny type for approval status. The two values that ToApprovalStatus accepts are kept as
 * shared instances named after themselves.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Approvals.MessageContracts;

public class ApprovalStatus(string value) : CaseInsensitiveStringTinyType(value)
{
    public static readonly ApprovalStatus Approved = new ApprovalStatus(nameof(Approved));
    public static readonly ApprovalStatus Rejected = new ApprovalStatus(nameof(Rejected));
}
