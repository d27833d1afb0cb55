/*
 * Checks triggers that carry a Git filter, and ignores commands with other filter types. It loads
 * the project, works out the deployment process identifier from its persistence type, then loads
 * and expands that process. Each source in the filter must name an existing action slug. It must
 * also name a Git dependency on that action, unless the name is empty and the action is a
 * project-repository Git resource action. The first failing source throws a DomainException.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class GitFilterValidator : TriggerCommandValidator
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public GitFilterValidator(IReadOnlyDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore, IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.projectStore = projectStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public override async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            if (command.Filter is not GitFilterResource commandFilter)
                return;

            var project = await projectStore.GetAsync(command.ProjectId.Value, ct);
            var deploymentProcessId = GetDeploymentProcessId(project);
            var deploymentProcess = await deploymentProcessStore.GetAsync(deploymentProcessId, ct);
            // Unlike the feed filter check, exceptions from template expansion are not wrapped
            // here; they propagate unchanged.
            var expandedProcess = await processTemplateStepExpander.Expand(deploymentProcess, ct);
            // Sources are checked in order, and an empty list passes.
            foreach (var source in commandFilter.Sources)
            {
                var referencedAction = expandedProcess.GetAllResolvedActions().FirstOrDefault(a => a.Slug == source.DeploymentActionSlug.Value);
                if (referencedAction == null)
                {
                    throw new DomainException($"Trigger '{command.Name}' has an action slug '{source.DeploymentActionSlug}' which does not exist in the project's deployment process.");
                }

                // A source with a null or empty dependency name is accepted when the action uses
                // the project's own repository, because there is no named dependency to look up.
                if (string.IsNullOrEmpty(source.GitDependencyName) && referencedAction.IsProjectRepositoryGitResourceAction())
                {
                    continue;
                }

                // Otherwise the name must equal a dependency's Name exactly, using case-sensitive
                // string equality. An empty name on an action that does not use the project
                // repository fails unless some dependency has that same name.
                if (referencedAction.GitDependencies.FirstOrDefault(gd => gd.Name == source.GitDependencyName) == null)
                {
                    throw new DomainException($"The specified Git dependency '{source.GitDependencyName}' for trigger '{command.Name}' does not exist on the action '{referencedAction.Name}'.");
                }
            }
        }

        /// <summary>
        /// Uses the same persistence-type mapping as the feed filter check. Null or unrecognised
        /// settings throw NotImplementedException.
        /// </summary>
        static DeploymentProcessIdentifier GetDeploymentProcessId(Project project)
        {
            return project.PersistenceSettings?.Type switch
            {
                PersistenceSettingsType.Database => DeploymentProcessDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()),
                PersistenceSettingsType.VersionControlled => new DeploymentProcessGitId(project.Id.ToProjectId(), ((GitPersistenceSettings)project.PersistenceSettings).DefaultBranch),
                _ => throw new System.NotImplementedException("Unknown persistence settings type.")
            };
        }
    }
}
