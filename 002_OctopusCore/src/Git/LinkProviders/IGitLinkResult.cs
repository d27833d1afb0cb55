using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.LinkProviders;

/// <summary>
/// Callers tell the outcomes apart by checking the concrete record type.
/// </summary>
public interface IGitLinkResult
{
    static IGitLinkResult None() => new GitLinkNotFoundResult();

    static IGitLinkResult Found(Uri link) => new GitLinkFoundResult(link);
}

[SuppressMessage("ReSharper", "UnusedType.Global")]
public record GitLinkNotFoundResult() : IGitLinkResult;

public record GitLinkFoundResult(Uri Link) : IGitLinkResult;
