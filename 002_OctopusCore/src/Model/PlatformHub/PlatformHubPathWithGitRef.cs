/*
 * Wraps a Git ref so platform hub paths can be passed as an IPathWithGitRef.
 */
using Octopus.Core.Model.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.PlatformHub;

public class PlatformHubPathWithGitRef(GitRef gitRef) : IPathWithGitRef
{
    public GitRef GitRef { get; } = gitRef;
}
