/*
 * Checks the Git resources a release selected for each enabled action that depends on an external
 * Git repository against the channel's Git resource rules. For every Git dependency of such an
 * action, it uses the first channel rule that names both the action slug and the dependency name,
 * and skips dependencies with no rule. The first selected reference that is missing or fails its
 * rule throws a DomainException, which stops the remaining checks.
 */
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Git;

namespace Octopus.Core.Features.Projects.Releases
{
    public class SelectedGitResourcesMustPassChannelRules : ISelectedGitResourcesMustPassChannelRules
    {
        public void Check(Release release, Channel channel, DeploymentProcess deploymentProcess, CancellationToken cancellationToken)
        {
            foreach (var action in deploymentProcess.GetAllResolvedEnabledActions().GetActionsWithExternalGitRepositoryDependency())
            {
                var selectedGitResourceReferences = release.GetSelectedGitResourceReferences(action);

                foreach (var gitDependency in action.GitDependencies)
                {
                    // Find which rule applies, if any
                    var rule = channel.GitResourceRules.FirstOrDefault(rule => rule.GitDependencies.Any(gd => gd.DeploymentActionSlug.Value == action.Slug && gd.GitDependencyName == gitDependency.Name));
                    if (rule is null)
                        continue;

                    // SingleOrDefault throws if more than one selected reference shares the
                    // dependency's name, so at most one selection per dependency is expected.
                    var selectedRef = selectedGitResourceReferences.SingleOrDefault(r => r.GitResourceReferenceName == gitDependency.Name);

                    if (selectedRef is null)
                    {
                        // A missing selection under a rule is a failure; the message for the
                        // primary dependency leaves out the dependency name, while the message for
                        // a named dependency includes it.
                        if (gitDependency.IsPrimaryDependency)
                            throw new DomainException($"Selected Git resource for action '{action.Name}' does not satisfy channel Git resource rules");
                        else
                            throw new DomainException($"Selected named Git resource '{gitDependency.Name}' for action '{action.Name}' does not satisfy channel Git resource rules");
                    }

                    // The selected ref is converted to a GitRef both for the rule test and for the
                    // short name shown in the error.
                    if (!rule.SatisfiesGitResourceRules(selectedRef.GitReference.GitRef.ToGitRef()))
                    {
                        throw new DomainException($"Selected Git resource '{selectedRef.GitReference.GitRef.ToGitRef().ToShortName()}' for action '{action.Name}' does not satisfy channel Git resource rules");
                    }
                }
            }
        }
    }
}
