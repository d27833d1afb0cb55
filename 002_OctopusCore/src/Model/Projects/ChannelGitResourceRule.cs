/*
 * Ties a set of Git dependencies on deployment steps to a list of ref patterns. A ref satisfies
 * the rule when there are no patterns or when any pattern matches it.
 * Channel.ChangeGitResourceRules rejects rules with no dependencies or no patterns. DeepClone
 * clones each dependency and rebuilds each pattern from its value.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects;

public class ChannelGitResourceRule(string id, List<DeploymentActionGitDependency> gitDependencies, List<GitRefRulePattern> rules) : IDeepCloneable<ChannelGitResourceRule>
{
    public string Id { get; private set; } = id;
    public List<DeploymentActionGitDependency> GitDependencies { get; private set; } = gitDependencies;
    public List<GitRefRulePattern> Rules { get; private set; } = rules;

    public bool SatisfiesGitResourceRules(GitRef gitRef)
    {
        return Rules.Count == 0 || Rules.Any(r => GitRefRuleMatcher.Matches(r, gitRef));
    }

    public ChannelGitResourceRule DeepClone() => new(Id, GitDependencies.Select(g => g.DeepClone()).ToList(), Rules.Select(r => new GitRefRulePattern(r.Value)).ToList());
}
