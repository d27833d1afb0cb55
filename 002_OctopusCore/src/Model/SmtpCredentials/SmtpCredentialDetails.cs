/*
 * Abstract root of the SMTP credential variants. Each subclass reports its SmtpCredentialType and
 * implements DeepClone. The base Equals only rejects null and the base hash is constant, so
 * subclasses must compare and hash their own fields.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.SmtpCredentials;

[GenerateIEquatable]
public abstract partial class SmtpCredentialDetails : IDeepCloneable<SmtpCredentialDetails>, IEquatable<SmtpCredentialDetails>
{
    public abstract SmtpCredentialType Type { get; }

    public abstract SmtpCredentialDetails DeepClone();

    /// <summary>
    /// Any two non-null instances are equal at this level; subclasses add their field checks after
    /// calling this.
    /// </summary>
    public virtual bool Equals(SmtpCredentialDetails? other)
    {
        if (other == null)
        {
            return false;
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as SmtpCredentialDetails);
    }

    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        return hashCode.ToHashCode();
    }
}
