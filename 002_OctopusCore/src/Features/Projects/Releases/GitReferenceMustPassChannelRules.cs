/*
 * Enforces a channel's Git reference rules on a release. It resolves the release's stored Git ref
 * for the project and asks the channel whether that resolved ref satisfies its rules. A failing
 * ref throws a DomainException. Releases without a Git ref pass unchecked.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Releases
{
    public class GitReferenceMustPassChannelRules : IGitReferenceMustPassChannelRules
    {
        readonly IGitRefResolver gitRefResolver;

        public GitReferenceMustPassChannelRules(IGitRefResolver gitRefResolver)
        {
            this.gitRefResolver = gitRefResolver;
        }

        public async Task Check(Project project, Release release, Channel channel, CancellationToken cancellationToken)
        {
            // With no version-control reference or Git ref there is nothing to test, so the check
            // passes silently.
            if (release.VersionControlReference == null || release.VersionControlReference.GitRef == null)
                return;

            // The stored ref is treated as unknown and resolved through the project before the
            // channel rules are applied.
            var gitRef = await gitRefResolver.Resolve(project.Id.ToProjectId(), release.VersionControlReference.GitRef.ToGitUnknownRef(), cancellationToken);

            var passesRules = channel.SatisfiesGitReferenceRules(gitRef);
            if (!passesRules)
                throw new DomainException($"Git reference '{gitRef.ToShortName()}' does not satisfy channel Git reference rules");
        }
    }

    public interface IGitReferenceMustPassChannelRules
    {
        Task Check(Project project, Release release, Channel channel, CancellationToken cancellationToken);
    }
}
