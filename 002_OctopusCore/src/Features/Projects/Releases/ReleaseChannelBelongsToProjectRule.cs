/*
 * Rejects pairing a release with a channel that belongs to a different project.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Projects.Releases;

internal static class ReleaseChannelBelongsToProjectRule
{
    public static void Check(Release release, Channel channel)
    {
        // Only the project ids are compared, and a mismatch throws a DomainException naming the
        // channel and its owning project id.
        if (channel.ProjectId != release.ProjectId)
            throw new DomainException($"The channel {channel.Name} specified for this release belongs to the project {channel.ProjectId}. It does not belong to the same project as the release.");
    }
}
