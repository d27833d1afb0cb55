/*
 * Credential details made of a username and a SensitiveString password. The constructor turns a
 * null username into an empty string and rejects a null password. ChangePassword replaces the
 * password only for a non-null argument. Equality compares username and password after the base
 * null check, and the hash covers the same fields.
 */
using System;
using Octopus.Data.Model;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.SmtpCredentials;

[GenerateIEquatable]
public partial class UsernamePasswordSmtpCredentialDetails : SmtpCredentialDetails, IEquatable<UsernamePasswordSmtpCredentialDetails>
{
    /// <summary>
    /// Leaves Username and Password unset, so a deserialized object can hold nulls the public
    /// constructor would not allow.
    /// </summary>
    protected UsernamePasswordSmtpCredentialDetails()
    {
        // Empty constructor for JSON deserialization
    }

    public UsernamePasswordSmtpCredentialDetails(string username, SensitiveString password)
    {
        Username = username ?? string.Empty;
        Password = password ?? throw new ArgumentNullException(nameof(password));
    }

    public override SmtpCredentialType Type => SmtpCredentialType.UsernamePassword;

    public string Username { get; set; }
    public SensitiveString Password { get; set; }

    /// <summary>
    /// A null argument keeps the current password; an empty string does replace it.
    /// </summary>
    public void ChangePassword(string? password)
    {
        if (password != null)
        {
            Password = password.ToSensitiveString();
        }
    }

    public override UsernamePasswordSmtpCredentialDetails DeepClone()
    {
        // Passes the same Password object to the constructor, which throws if Password is null.
        return new UsernamePasswordSmtpCredentialDetails(Username, Password);
    }

    public virtual bool Equals(UsernamePasswordSmtpCredentialDetails? other)
    {
        if (!base.Equals(other))
        {
            return false;
        }

        if (Username != other.Username)
        {
            return false;
        }

        if (Password != other.Password)
        {
            return false;
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as UsernamePasswordSmtpCredentialDetails);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(base.GetHashCode());        hashCode.Add(Username);
        hashCode.Add(Password);
        return hashCode.ToHashCode();
    }
}
