/*
 * Record for a git credential that needs no secrets. Type is fixed to Anonymous and there are no
 * members of its own. Printing, hashing, equality and copying all defer to the base record.
 */
using System.Text;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public record ExecutionsAnonymousGitRepositoryAccessCredential : ExecutionsGitRepositoryAccessCredential
{
    public override ExecutionsGitRepositoryAccessCredentialType Type => ExecutionsGitRepositoryAccessCredentialType.Anonymous;

    public override string ToString()
    {
        var builder = new StringBuilder();
        // Using nameof keeps the printed type name in step with the class name.
        builder.Append($"{nameof(ExecutionsAnonymousGitRepositoryAccessCredential)}");
        builder.Append(" { ");
        // PrintMembers returns true only if it wrote something; with nothing written the result is
        // "ExecutionsAnonymousGitRepositoryAccessCredential { }", and with a member X = 1 it is
        // "ExecutionsAnonymousGitRepositoryAccessCredential { X = 1 }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');

        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        return base.PrintMembers(builder);
    }

    public override int GetHashCode() => base.GetHashCode();

    /// <inheritdoc />
    public virtual bool Equals(ExecutionsAnonymousGitRepositoryAccessCredential? other)
    {
        // The same instance returns true at once; otherwise the base record compares the two.
        return ReferenceEquals(this, other) || base.Equals(other);
    }

    /// <summary>
    /// Copy constructor used by with-expressions; it copies only through the base.
    /// </summary>
    protected ExecutionsAnonymousGitRepositoryAccessCredential(ExecutionsAnonymousGitRepositoryAccessCredential original) : base(original)
    {
    }

    /// <summary>
    /// The configuration used to connect to a git repository that may be accessed anonymously.
    /// </summary>
    public ExecutionsAnonymousGitRepositoryAccessCredential()
    { }
}
