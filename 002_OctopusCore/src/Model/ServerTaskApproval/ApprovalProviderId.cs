/*
 * Wraps a string as a distinct type for approval provider identifiers.
 */
using Octopus.TinyTypes;
namespace Octopus.Core.Model.ServerTaskApproval;

public class ApprovalProviderId : TinyType<string>
{
    public ApprovalProviderId(string value) : base(value)
    {
    }
}
