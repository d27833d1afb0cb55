/*
 * Credential details for Azure OAuth SMTP authentication. The public constructor goes through
 * ChangeOAuthDetails, which requires a non-blank audience, client id and tenant id and accepts any
 * scopes value. Equality compares all four strings after the base null check. The hash combines
 * the base hash with the same four values, so equal objects hash alike.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Validation;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.SmtpCredentials;

[GenerateIEquatable]
public partial class AzureOAuthSmtpCredentialDetails : SmtpCredentialDetails, IEquatable<AzureOAuthSmtpCredentialDetails>
{
    /// <summary>
    /// Skips the validation in ChangeOAuthDetails, so a deserialized object can have null or blank
    /// fields.
    /// </summary>
    protected AzureOAuthSmtpCredentialDetails()
    {
        // Empty constructor for JSON deserialization
    }

    public AzureOAuthSmtpCredentialDetails(string audience, string scopes, string clientId, string tenantId)
    {
        ChangeOAuthDetails(audience, scopes, clientId, tenantId);
    }

    public override SmtpCredentialType Type => SmtpCredentialType.AzureOAuth;

    public string? Audience { get; set; }
    public string? Scopes { get; set; }
    public string? ClientId { get; set; }
    public string? TenantId { get; set; }

    /// <summary>
    /// MemberNotNull tells the compiler these three are set when the method returns; Scopes is left
    /// out because it may be null. Validation happens before assignment, so a bad argument changes
    /// nothing.
    /// </summary>
    [MemberNotNull(nameof(Audience), nameof(ClientId), nameof(TenantId))]
    public void ChangeOAuthDetails(string audience, string scopes, string clientId, string tenantId)
    {
        Ensure.IsNotNullOrWhitespace(audience);
        Ensure.IsNotNullOrWhitespace(clientId);
        Ensure.IsNotNullOrWhitespace(tenantId);

        // Scopes can be null or whitespace
        Audience = audience;
        Scopes = scopes!;
        ClientId = clientId;
        TenantId = tenantId;
    }

    public override AzureOAuthSmtpCredentialDetails DeepClone()
    {
        // Goes back through the validating constructor, so an instance with a blank audience,
        // client id or tenant id throws here instead of being copied.
        return new AzureOAuthSmtpCredentialDetails(Audience!, Scopes!, ClientId!, TenantId!);
    }

    public virtual bool Equals(AzureOAuthSmtpCredentialDetails? other)
    {
        // The base returns false for null, so other is non-null below. The string comparisons are
        // ordinal and case-sensitive.
        if (!base.Equals(other))
        {
            return false;
        }

        if (Audience != other.Audience)
        {
            return false;
        }

        if (Scopes != other.Scopes)
        {
            return false;
        }

        if (ClientId != other.ClientId)
        {
            return false;
        }

        if (TenantId != other.TenantId)
        {
            return false;
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as AzureOAuthSmtpCredentialDetails);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(base.GetHashCode());        hashCode.Add(Audience);
        hashCode.Add(Scopes);
        hashCode.Add(ClientId);
        hashCode.Add(TenantId);
        return hashCode.ToHashCode();
    }
}
