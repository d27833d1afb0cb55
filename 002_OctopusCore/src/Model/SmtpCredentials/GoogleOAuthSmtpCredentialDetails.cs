/*
 * Credential details for Google OAuth SMTP authentication, made up of an audience and a service
 * account. The public constructor goes through ChangeOAuthDetails, which rejects null or blank
 * values for both. Equality and hashing cover both strings on top of the base null check.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Validation;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.SmtpCredentials;

[GenerateIEquatable]
public partial class GoogleOAuthSmtpCredentialDetails : SmtpCredentialDetails, IEquatable<GoogleOAuthSmtpCredentialDetails>
{
    /// <summary>
    /// Skips validation, so a deserialized object can hold null or blank values.
    /// </summary>
    protected GoogleOAuthSmtpCredentialDetails()
    {
        // Empty constructor for JSON deserialization
    }

    public GoogleOAuthSmtpCredentialDetails(string audience, string serviceAccount)
    {
        ChangeOAuthDetails(audience, serviceAccount);
    }

    public override SmtpCredentialType Type => SmtpCredentialType.GoogleOAuth;

    public string? Audience { get; set; }
    public string? ServiceAccount { get; set; }

    /// <summary>
    /// Both checks run before either assignment, so a blank service account leaves the old audience
    /// in place.
    /// </summary>
    [MemberNotNull(nameof(Audience), nameof(ServiceAccount))]
    public void ChangeOAuthDetails(string audience, string serviceAccount)
    {
        Ensure.IsNotNullOrWhitespace(audience);
        Ensure.IsNotNullOrWhitespace(serviceAccount);
        Audience = audience;
        ServiceAccount = serviceAccount;
    }

    public override GoogleOAuthSmtpCredentialDetails DeepClone()
    {
        // Re-validates through the public constructor, so an instance with a null or blank field
        // throws instead of being cloned.
        return new GoogleOAuthSmtpCredentialDetails(Audience!, ServiceAccount!);
    }

    public virtual bool Equals(GoogleOAuthSmtpCredentialDetails? other)
    {
        // The base rejects null, so the dereferences of other below are reached only for a real
        // object; the comparisons are ordinal.
        if (!base.Equals(other))
        {
            return false;
        }

        if (Audience != other.Audience)
        {
            return false;
        }

        if (ServiceAccount != other.ServiceAccount)
        {
            return false;
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as GoogleOAuthSmtpCredentialDetails);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(base.GetHashCode());        hashCode.Add(Audience);
        hashCode.Add(ServiceAccount);
        return hashCode.ToHashCode();
    }
}
