/*
 * Lets a string be written as value.ToApprovalProviderId(), wrapping it as is.
 */
using Octopus.Core.Model.ServerTaskApproval;

namespace Octopus.Core.Features.Approvals;

public static class ApprovalProviderIdExtensionMethods
{
    public static ApprovalProviderId ToApprovalProviderId(this string value) => new(value);
}
