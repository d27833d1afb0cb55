namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

/// <summary>
/// A container image reference, "[registry/]repository[:tag]". A reference without a registry
/// belongs to the default registry it was read with, and one without a tag means "latest". Two
/// references name the same image (IsMatch) when registry and repository agree, ignoring case and
/// tag; on Docker Hub a one-part repository such as "nginx" is "library/nginx".
/// </summary>
public class ContainerImageReference
{
    const string LatestTag = "latest";
    static readonly string[] DockerHubRegistries = { "docker.io", "index.docker.io", "registry-1.docker.io" };

    readonly bool registryWasGiven;

    ContainerImageReference(string registry, bool registryWasGiven, string repository, string tag)
    {
        Registry = registry;
        this.registryWasGiven = registryWasGiven;
        Repository = repository;
        Tag = tag;
    }

    public string Registry { get; }

    public string Repository { get; }

    public string Tag { get; }

    /// <summary>
    /// The first part of the reference is a registry when it holds a '.' or a ':' (a host name or
    /// a port) or is "localhost", as container runtimes read it; otherwise the image is in
    /// defaultRegistry. A digest ("@sha256:...") stays part of the tag.
    /// </summary>
    public static ContainerImageReference FromReferenceString(string reference, string defaultRegistry)
    {
        if (string.IsNullOrWhiteSpace(reference))
            throw new ArgumentException("A container image reference cannot be empty.", nameof(reference));

        var value = reference.Trim();
        var registry = defaultRegistry;
        var registryWasGiven = false;

        var firstSlash = value.IndexOf('/');
        if (firstSlash > 0)
        {
            var firstPart = value[..firstSlash];
            if (firstPart.Contains('.') || firstPart.Contains(':') || firstPart.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                registry = firstPart;
                registryWasGiven = true;
                value = value[(firstSlash + 1)..];
            }
        }

        var digestStart = value.IndexOf('@');
        var name = digestStart >= 0 ? value[..digestStart] : value;
        var digest = digestStart >= 0 ? value[digestStart..] : null;

        var repository = name;
        var tag = digest ?? LatestTag;
        var tagSeparator = name.LastIndexOf(':');
        if (tagSeparator > name.LastIndexOf('/'))
        {
            repository = name[..tagSeparator];
            tag = name[(tagSeparator + 1)..] + digest;
        }

        return new ContainerImageReference(registry, registryWasGiven, repository, tag);
    }

    /// <summary>
    /// The same image at another tag, written in the same form (with or without its registry).
    /// </summary>
    public ContainerImageReference WithTag(string tag) => new(Registry, registryWasGiven, Repository, tag);

    public bool IsMatch(ContainerImageReference other)
    {
        if (other is null) return false;
        return string.Equals(Registry, other.Registry, StringComparison.OrdinalIgnoreCase)
               && string.Equals(NormalisedRepository(), other.NormalisedRepository(), StringComparison.OrdinalIgnoreCase);
    }

    string NormalisedRepository()
    {
        var onDockerHub = DockerHubRegistries.Contains(Registry ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        return onDockerHub && !Repository.Contains('/') ? "library/" + Repository : Repository;
    }

    /// <summary>
    /// "registry/repository:tag", leaving out a registry the reference was not written with; a tag
    /// that is a digest follows '@' instead of ':'.
    /// </summary>
    public override string ToString()
    {
        var name = registryWasGiven ? $"{Registry}/{Repository}" : Repository;
        return Tag.StartsWith('@') ? name + Tag : $"{name}:{Tag}";
    }

    public static implicit operator string(ContainerImageReference reference) => reference.ToString();
}
