/*
 * Decides whether a Git reference passes the channel's Git resource rule that covers one Git
 * dependency of one deployment action. The channel is loaded and its rules are searched for one
 * covering the requested action slug and dependency name. Only that rule, if any, is evaluated.
 * The result is returned as a flag plus error messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Projects.Channels;

public class GitReferenceSatisfiesChannelGitResourceRulesRequestV1Handler
    : IHandleRequest<GitReferenceSatisfiesChannelGitResourceRulesRequestV1, GitReferenceSatisfiesChannelGitResourceRulesResponseV1>
{
    readonly IReadOnlyDocumentStore<Channel, string> channelStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;

    public GitReferenceSatisfiesChannelGitResourceRulesRequestV1Handler(
        IReadOnlyDocumentStore<Channel, string> channelStore,
        IReadOnlyDocumentStore<Project, string> projectStore)
    {
        this.channelStore = channelStore;
        this.projectStore = projectStore;
    }

    public async Task<GitReferenceSatisfiesChannelGitResourceRulesResponseV1> Handle(GitReferenceSatisfiesChannelGitResourceRulesRequestV1 request, CancellationToken cancellationToken)
    {
        // The result starts as true, so a dependency not covered by any rule passes by default.
        var satisfiesChannelVersionRules = true;
        var errors = new List<string>();

        var channel = await channelStore.GetAsync(request.ChannelId.Value, cancellationToken);
        // Only the first rule listing a dependency with both the same action slug value and the
        // same dependency name is used. For example, a dependency named "templates" on slug
        // "deploy-web" matches only a rule containing exactly that pair.
        var rule = channel.GitResourceRules.FirstOrDefault(
            rule => rule.GitDependencies.Any(gd => gd.DeploymentActionSlug.Value == request.DeploymentActionSlug.Value && gd.GitDependencyName == request.GitDependencyName));
        // The reference is converted directly, with no resolver lookup as in the reference-rules
        // handler.
        var gitRef = request.GitReference.ToGitRef();
        if (rule != null)
        {
            satisfiesChannelVersionRules = rule.SatisfiesGitResourceRules(gitRef);
        }

        // At most one error message is produced, and only when a matching rule rejects the ref.
        if (!satisfiesChannelVersionRules)
        {
            errors.Add(gitRef.ToShortName() + " does not satisfy channel Git resource rules.");
        }

        return new GitReferenceSatisfiesChannelGitResourceRulesResponseV1(satisfiesChannelVersionRules, errors);
    }
}
