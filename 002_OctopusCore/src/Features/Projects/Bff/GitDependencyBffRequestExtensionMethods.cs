/*
 * Checks that the identifiers on Git-dependency branch and resource requests form a valid
 * combination, throwing DomainException otherwise. Both public Validate overloads pass their
 * request's four ids and an optional Git reference to one private rule set. A runbook request may
 * not carry release-side ids, and a snapshot id is only allowed alongside a runbook id.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff
{
    public static class GitDependencyBffRequestExtensionMethods
    {
        public static void Validate(this IGetBranchByNameForGitDependencyRequest request, GitUnknownRef gitRef = null)
        {
            Validate(request.RunbookId, request.ChannelId, request.ReleaseId, request.RunbookSnapshotId, gitRef);
        }

        public static void Validate(this IGetGitResourcesForGitDependencyRequest request, GitUnknownRef gitRef = null)
        {
            Validate(request.RunbookId, request.ChannelId, request.ReleaseId, request.RunbookSnapshotId, gitRef);
        }

        /// <summary>
        /// The rules are: with a RunbookId, ChannelId and ReleaseId must be null, and a
        /// RunbookSnapshotId must not be combined with a gitRef. Without a RunbookId,
        /// RunbookSnapshotId must be null.
        /// </summary>
        static void Validate(RunbookId runbookId, ChannelId channelId, ReleaseId releaseId, RunbookSnapshotId runbookSnapshotId, GitUnknownRef gitRef)
        {
            if (runbookId != null)
            {
                if (channelId != null)
                {
                    throw new DomainException("ChannelId cannot be set when RunbookId is set. ChannelId is only relevant for releases.");
                }

                if (releaseId != null)
                {
                    throw new DomainException("ReleaseId cannot be set when RunbookId is set. ReleaseId is only relevant for releases.");
                }

                // A snapshot id on its own is accepted; it is only rejected when a Git reference
                // is also supplied, and gitRef defaults to null when callers omit it.
                if (runbookSnapshotId != null && gitRef != null)
                {
                    throw new DomainException("Runbook snapshots cannot be modified for Config-as-Code projects.");
                }
            }
            else
            {
                // Channel and release ids are not checked in this branch, so a release request may
                // carry either or both.
                if (runbookSnapshotId != null)
                {
                    throw new DomainException("RunbookSnapshotId cannot be set when RunbookId is not set. RunbookSnapshotId is only relevant for runbooks.");
                }
            }
        }
    }
}
