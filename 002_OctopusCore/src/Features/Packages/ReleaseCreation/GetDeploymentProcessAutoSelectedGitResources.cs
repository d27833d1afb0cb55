/*
 * Lazily yields one SelectedGitResource for each Git dependency of every enabled deployment action
 * that has an external Git repository dependency and that is either not limited to channels or
 * lists the given channel. For each such action, variables are scoped to that step, the channel,
 * the project, the current user and the project as process owner. The dependency's default branch
 * is then evaluated against those variables and turned into a canonical branch name. Because the
 * method uses yield, nothing runs until the caller enumerates the result.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Git;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;

namespace Octopus.Core.Features.Packages.ReleaseCreation
{
    public static class GetDeploymentProcessAutoSelectedGitResources
    {
        public static IEnumerable<SelectedGitResource> GetAll(
            Project project,
            Channel channel,
            IProcess deploymentProcess,
            VariableCollection variables,
            TagTesterFactory tagTesterFactory)
        {
            // An action with a null or empty channel list applies to every channel, so it is kept
            // along with actions that name this channel.
            var dependencies = deploymentProcess
                .GetEnabledActionsWithExternalGitRepositoryDependency()
                .Where(a => a.Channels.IsNullOrEmpty() || a.Channels.Contains(channel.Id.ToChannelIdOrName()));

            foreach (var step in dependencies)
            {
                var builder = new ScopeSpecificationBuilder
                {
#pragma warning disable CS0618
                    { ScopeField.Step, step.Id },
#pragma warning restore CS0618
                    { ScopeField.Channel, channel.Id },
                    { ScopeField.Project, project.Id }
                };
                // The scenario adds the user and a ProcessOwner entry set to the project id, so
                // variables scoped to either also resolve.
                var scope = new ScopeScenario(builder.SetUser().Set(ScopeField.ProcessOwner, project.Id));

                foreach (var gitDependency in step.GitDependencies)
                {
                    // The dictionary depends only on the step's scope, but it is rebuilt for each
                    // Git dependency of that step.
                    var variableDictionary = variables.ToDictionary(scope, tagTesterFactory);
                    // The default branch may contain variable expressions, so it is evaluated
                    // first and then converted to a canonical branch name before it becomes the
                    // Git ref.
                    var resource = new SelectedGitResource(step.Name,
                        new GitReferenceResource { GitRef = variableDictionary.Evaluate(gitDependency.DefaultBranch).ToGitBranch().ToCanonicalName() })
                    {
                        GitResourceReferenceName = gitDependency.Name
                    };
                    yield return resource;
                }
            }
        }
    }
}
