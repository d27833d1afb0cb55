/*
 * Checks whether a Git reference passes a channel's Git reference rules in a version-controlled
 * project. The project is loaded first and must use Git persistence settings. After that the
 * channel is loaded and the reference is resolved. The resolved ref is then tested against the
 * channel's rules. The response pairs the pass/fail flag with a list of error messages.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Channels;

public class GitReferenceSatisfiesChannelGitReferenceRulesRequestV1Handler
    : IHandleRequest<GitReferenceSatisfiesChannelGitReferenceRulesRequestV1, GitReferenceSatisfiesChannelGitReferenceRulesResponseV1>
{
    readonly IReadOnlyDocumentStore<Channel, string> channelStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IGitRefResolver gitRefResolver;

    public GitReferenceSatisfiesChannelGitReferenceRulesRequestV1Handler(
        IReadOnlyDocumentStore<Channel, string> channelStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IGitRefResolver gitRefResolver)
    {
        this.channelStore = channelStore;
        this.projectStore = projectStore;
        this.gitRefResolver = gitRefResolver;
    }

    public async Task<GitReferenceSatisfiesChannelGitReferenceRulesResponseV1> Handle(GitReferenceSatisfiesChannelGitReferenceRulesRequestV1 request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // Non-Git projects are rejected before the channel is loaded or any ref is resolved, so
        // rules are never evaluated for database-backed projects.
        if (project.PersistenceSettings is not GitPersistenceSettings) 
            throw new DomainException("Git reference rules can only be applied to version controlled projects");
        
        var channel = await channelStore.GetAsync(request.ChannelId.Value, cancellationToken);
        // The request's reference is wrapped as an unknown-kind ref and resolved within the
        // project, so the channel rules are checked against the resolved ref rather than the raw
        // input.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitReference.ToGitUnknownRef(), cancellationToken);
        var satisfiesChannelGitRefRules = channel.SatisfiesGitReferenceRules(gitRef);
        var errors = new List<string>();

        // The errors list stays empty on success and holds exactly one message on failure, built
        // from the ref's short name.
        if (!satisfiesChannelGitRefRules)
        {
            errors.Add(gitRef.ToShortName() + " does not satisfy channel Git reference rules.");
        }

        // Callers receive both the flag and the messages, so they can report why a reference was
        // refused.
        return new GitReferenceSatisfiesChannelGitReferenceRulesResponseV1(satisfiesChannelGitRefRules, errors);
    }
}
