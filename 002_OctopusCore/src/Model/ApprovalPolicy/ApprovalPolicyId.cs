/*
 * Wraps approval policy ids in a string tiny type that compares case-insensitively, plus an
 * extension that converts a nullable string to an id, turning null into null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ApprovalPolicy;

public class ApprovalPolicyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ApprovalPolicyId(string value) : base(value)
    {
    }
}

public static class ApprovalPolicyIdExtensionMethods
{
    /// <summary>
    /// NotNullIfNotNull lets callers that pass a non-null string keep a non-null result without any
    /// null checks.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ApprovalPolicyId? ToApprovalPolicyId(this string? value)
    {
        return value is not null ? new ApprovalPolicyId(value) : null;
    }
}
