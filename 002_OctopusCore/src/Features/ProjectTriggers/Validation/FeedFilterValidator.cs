/*
 * Checks triggers that carry a feed filter, and ignores commands with other filter types. It loads
 * the project and derives which deployment process to read from the project's persistence type. It
 * loads that process and expands its process templates. Each package entry in the filter must then
 * name an existing action slug, and that action must have the referenced package. The first bad
 * entry throws a DomainException.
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
using Octopus.Data;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class FeedFilterValidator : TriggerCommandValidator
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public FeedFilterValidator(IReadOnlyDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore, IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.projectStore = projectStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public override async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            if (command.Filter is not FeedFilterResource commandFilter)
                return;

            var project = await projectStore.GetAsync(command.ProjectId.Value, ct);
            var deploymentProcessId = GetDeploymentProcessId(project);
            var deploymentProcess = await deploymentProcessStore.GetAsync(deploymentProcessId, ct);
            DeploymentProcess expandedProcess;
            // When expansion throws ProcessTemplateUnsharedException, it is rethrown as a
            // DomainException that keeps the original as the inner exception and adds guidance on
            // removing the template.
            try
            {
                expandedProcess = await processTemplateStepExpander.Expand(deploymentProcess, ct);
            }
            catch (ProcessTemplateUnsharedException ex)
            {
                throw new DomainException(ex.Message + " To make changes in this project, remove the template from the process.", ex);
            }

            // An empty Packages list passes without any lookups.
            foreach (var referencedPackage in commandFilter.Packages)
            {
                // The lookup runs against the expanded process, so actions that come in through
                // template expansion can be matched by slug.
                var referencedAction = expandedProcess.GetAllResolvedActions().FirstOrDefault(a => a.Slug == referencedPackage.DeploymentActionSlug.Value);
                if (referencedAction == null)
                {
                    throw new DomainException($"Trigger '{command.Name}' has an action slug '{referencedPackage.DeploymentActionSlug}' which does not exist in the project's deployment process.");
                }

                // The reference value may be null. Any result from TryGetByIdOrName other than
                // ISuccessResult counts as a missing package.
                if (referencedAction.Packages.TryGetByIdOrName(referencedPackage.PackageReference?.Value) is not ISuccessResult)
                {
                    throw new DomainException($"The specified package reference '{referencedPackage.PackageReference?.Value}' for trigger '{command.Name}' does not exist on the action '{referencedAction.Name}'.");
                }
            }
        }

        /// <summary>
        /// A database-persisted project maps to an identifier derived from its project id. A
        /// version-controlled project maps to the process on its Git default branch. Null
        /// persistence settings make the switch input null, which falls to the default arm and
        /// throws NotImplementedException, as an unrecognised type does.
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
