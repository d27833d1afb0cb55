/*
 * Builds the git resources that a release template or runbook snapshot template lists, one for
 * each external git dependency of each selected step. Both public entry points feed a shared
 * pipeline that filters the actions with a caller-supplied predicate, keeps those with an external
 * git repository dependency, and flattens the per-action results into one list. For each kept
 * action, the repository URI, default branch and file path filters are evaluated against variables
 * resolved under a scope that the caller builds. The release path also carries forward the git
 * reference that the channel's previous release selected for a dependency of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Variables;
using Octostache;

namespace Octopus.Core.Features.DeploymentProcesses
{
    public class TemplateGitResourceCreator
    {
        /// <summary>
        /// Used both to decide channel applicability and to resolve scoped variables, so both
        /// follow the same tag rules.
        /// </summary>
        readonly TagTesterFactory tagTesterFactory;

        public TemplateGitResourceCreator(TagTesterFactory tagTesterFactory)
        {
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Only actions that apply to the channel are kept, judged against a read-only view of the
        /// same variables. The scope adds Channel and uses the project id as process owner.
        /// </summary>
        public List<ReleaseTemplateGitResource> CreateTemplateGitResourcesForRelease(IReadOnlyList<DeploymentAction> allActions,
                                                                                     VariableCollection variables,
                                                                                     Release lastReleaseForChannel,
                                                                                     Project project,
                                                                                     Channel channel)
        {
            return this.CreateTemplateGitResources(
                                                   allActions,
                                                   variables,
                                                   lastReleaseForChannel,
                                                   gitResourceAction => gitResourceAction.AppliesToChannel(
                                                                                                           channel,
                                                                                                           new ReadOnlyVariableCollection(variables),
                                                                                                           tagTesterFactory),
                                                   action => new ScopeScenario(
                                                                               SharedScopes(action, project)
                                                                                   .Set(ScopeField.Channel, channel.Id)
                                                                                   .Set(ScopeField.ProcessOwner, project.Id))
                                                  );
        }
        
        /// <summary>
        /// No previous release is passed, so GitResourceSelectedLastRelease is always null here.
        /// Every action passes the filter, and the scope has no Channel field.
        /// </summary>
        public List<ReleaseTemplateGitResource> CreateTemplateGitResourcesForRunbookSnapshot(IEnumerable<DeploymentAction> allActions,
                                                                                              VariableCollection variables,
                                                                                              Project project)
        {
            return this.CreateTemplateGitResources(allActions,
                                                   variables,
                                                   null,
                                                   _ => true,
                                                   action => new ScopeScenario(SharedScopes(action, project)
                                                                                   .Set(ScopeField.ProcessOwner, project.Id)
                                                                              )
                                                  );
        }
        
        /// <summary>
        /// Step and project scope common to both entry points, followed by SetUser. Each caller
        /// chains its own Channel and ProcessOwner fields onto the builder this returns.
        /// </summary>
        static ScopeSpecificationBuilder SharedScopes(DeploymentAction action, Project project)
        {
            return new ScopeSpecificationBuilder
            {
                { ScopeField.Step, action.Id },
                { ScopeField.Project, project.Id }
            }.SetUser();
        }
        
        /// <summary>
        /// The predicate runs before the git dependency check, so excluded actions are never
        /// inspected. SelectMany flattens the arrays, so an action with three git dependencies adds
        /// three entries, in action order and then dependency order.
        /// </summary>
        List<ReleaseTemplateGitResource> CreateTemplateGitResources(IEnumerable<DeploymentAction> actions,
                                                                    VariableCollection variables,
                                                                    Release? lastReleaseForChannel,
                                                                    Func<DeploymentAction, bool> includeAction,
                                                                    Func<DeploymentAction, ScopeScenario> buildScope)
        {
            return actions.Where(includeAction)
                          .GetActionsWithExternalGitRepositoryDependency()
                          .SelectMany(action => this.CreateGitResources(action, variables, lastReleaseForChannel, buildScope))
                          .ToList();
        }

        ReleaseTemplateGitResource[] CreateGitResources(DeploymentAction action,
                                                        VariableCollection variables,
                                                        Release? lastReleaseForChannel,
                                                        Func<DeploymentAction, ScopeScenario> buildScope)
        {
            // The scope is built per action because the Step field differs for each action, so the
            // same variable may evaluate differently from step to step.
            var scope = buildScope(action);
            var scopeVariables = variables.ToDictionary(scope, tagTesterFactory);

            // Maps each dependency name the previous release selected to its git reference, with
            // null names stored under "". With no previous release the map is empty. A repeated
            // name would make ToDictionary throw.
            var allGitReferencesSelectedLastRelease = lastReleaseForChannel?.GetSelectedGitResourceReferences(action)
                                                                           .ToDictionary(sgr => sgr.GitResourceReferenceName ?? "", sgr => sgr.GitReference) ??
                                                      new Dictionary<string, Core.VersionControlSystemStorage.GitReference>();

            return action.GitDependencies
                         .Select(gitDependency =>
                          {
                              var repositoryUri = scopeVariables.Evaluate(gitDependency.RepositoryUri);
                              var defaultBranch = scopeVariables.Evaluate(gitDependency.DefaultBranch);
                              var filePathFilters = gitDependency.FilePathFilters.Select(path => scopeVariables.Evaluate(path)).ToArray();
                              // Yields null when the previous release picked nothing for this
                              // dependency name, and the resource then carries no previous
                              // selection.
                              var gitResourceSelectedLastRelease = allGitReferencesSelectedLastRelease.GetValueOrDefault(gitDependency.Name);

                              // If evaluation leaves "#{" in either value, for example an
                              // unresolved "#{RepoUrl}", the resource is flagged as not resolvable
                              // by passing false as the last constructor argument. File path
                              // filters are not part of this check.
                              var variableIsPresent = repositoryUri.Contains("#{") || defaultBranch.Contains("#{");

                              return new ReleaseTemplateGitResource(action.Name, gitDependency.Name, repositoryUri, defaultBranch, !variableIsPresent)
                              {
                                  FilePathFilters = filePathFilters,
                                  GitResourceSelectedLastRelease = gitResourceSelectedLastRelease == null
                                                                       ? null
                                                                       : new GitReferenceResource
                                                                       {
                                                                           GitCommit = gitResourceSelectedLastRelease.GitCommit,
                                                                           GitRef = gitResourceSelectedLastRelease.GitRef
                                                                       },
                                  GitCredentialId = gitDependency.GitCredentialId?.Value,
                                  GitHubConnectionId = gitDependency.GitHubConnectionId?.Value
                              };
                          })
                         .ToArray();
        }
    }
}
