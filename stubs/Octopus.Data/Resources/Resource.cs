// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using Octopus.Data.Model;

namespace Octopus.Data.Resources;

/// <summary>Something the API sends and receives: it has an id and links.</summary>
public interface IResource
{
    string Id { get; set; }
    LinkCollection Links { get; set; }
}

/// <summary>A resource that carries who last changed the document behind it, and when.</summary>
public interface IAuditedResource
{
    DateTimeOffset? LastModifiedOn { get; set; }

    string? LastModifiedBy { get; set; }
}

/// <summary>Base of the API resources.</summary>
public abstract class Resource : IResource, IAuditedResource
{
    protected Resource()
    {
        Links = new LinkCollection();
    }

    public string Id { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    public string? LastModifiedBy { get; set; }

    public LinkCollection Links { get; set; }
}

/// <summary>
/// A secret as the API carries it: the secret itself is only ever sent to the server (NewValue);
/// what comes back says only whether one is set (HasValue).
/// </summary>
public class SensitiveValue
{
    public bool HasValue { get; set; }

    /// <summary>A new secret to store; null leaves the stored one as it is.</summary>
    public string? NewValue { get; set; }

    /// <summary>A hint to recognise the secret by, when one is kept.</summary>
    public string? Hint { get; set; }
}
