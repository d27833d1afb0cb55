/*
 * Replaces the whole step list of a project template's deployment process at a resolved Git ref,
 * and creates the process if none exists yet. Handle checks the toggle and the license, resolves
 * the ref, and loads the process or builds an empty one. It then calls
 * UpdateDeploymentProcessSteps, which converts the command's steps, swaps them in and throws if
 * validation fails. Only after validation passes does Handle set the commit message and choose Add
 * or Update, based on whether the process existed before the call. A validation failure therefore
 * throws before anything is written.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates.Updaters;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ModifyProjectTemplateDeploymentProcessCommandHandler : IHandleCommand<ModifyProjectTemplateDeploymentProcessCommand, ModifyProjectTemplateDeploymentProcessResponse>
    {
        readonly IDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore;
        readonly ProcessTemplateProcessStepConverter processTemplateProcessStepConverter;
        readonly ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess resourceCreator;
        readonly IGitRefResolver gitRefResolver;
        readonly IGitTransactionMetadata gitTransactionMetadata;
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public ModifyProjectTemplateDeploymentProcessCommandHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore,
            ProcessTemplateProcessStepConverter processTemplateProcessStepConverter,
            ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess resourceCreator,
            IGitRefResolver gitRefResolver,
            IGitTransactionMetadata gitTransactionMetadata,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplateDeploymentProcessDocumentStore = projectTemplateDeploymentProcessDocumentStore;
            this.processTemplateProcessStepConverter = processTemplateProcessStepConverter;
            this.resourceCreator = resourceCreator;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<ModifyProjectTemplateDeploymentProcessResponse> Handle(ModifyProjectTemplateDeploymentProcessCommand command, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);
            // This identifier takes the slug first and the ref second, which is the reverse of the
            // argument order used for ProjectTemplateIdentifier in the template handler.
            var deploymentProcessIdentifier = new ProjectTemplateDeploymentProcessIdentifier(command.Slug, gitRef);

            // GetOrNullAsync lets a template with no saved process be handled as a first save
            // rather than as an error.
            var deploymentProcess = await projectTemplateDeploymentProcessDocumentStore.GetOrNullAsync(deploymentProcessIdentifier, cancellationToken);

            // The flag is captured before the null branch assigns a new process, because
            // afterwards deploymentProcess is never null and could no longer tell Add from Update.
            var isNewDeploymentProcess = deploymentProcess == null;
            if (deploymentProcess == null)
            {
                // There is no deployment process for this project template yet, create one
                deploymentProcess = new ProjectTemplateDeploymentProcess(deploymentProcessIdentifier, new List<Model.Projects.DeploymentStep>());
            }

            // Steps are replaced before any write, so if validation throws, the commit message is
            // not set and neither Add nor Update runs.
            await UpdateDeploymentProcessSteps(deploymentProcess, command, cancellationToken);

            if (command.ChangeDescription != null)
            {
                gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
            }

            // A process created in this call is added as a new document; one that was loaded is
            // updated in place.
            if (isNewDeploymentProcess)
            {
                await projectTemplateDeploymentProcessDocumentStore.Add(deploymentProcess, cancellationToken);
            }
            else
            {
                await projectTemplateDeploymentProcessDocumentStore.Update(deploymentProcess, cancellationToken);
            }

            // The resource is built from the process that was just saved, including its newly
            // converted steps.
            return new ModifyProjectTemplateDeploymentProcessResponse(resourceCreator.Create(deploymentProcess));
        }

        /// <summary>
        /// Order matters here. The converter receives the process while it still holds its old
        /// steps, and only then does ClearSteps empty it. Old validation errors are cleared before
        /// AddProcessElements, so IsValid is judged only on errors recorded after the clear,
        /// meaning for the new steps.
        /// </summary>
        async Task UpdateDeploymentProcessSteps(ProjectTemplateDeploymentProcess deploymentProcess, ModifyProjectTemplateDeploymentProcessCommand command, CancellationToken cancellationToken)
        {
            var processElements = await processTemplateProcessStepConverter.ConvertSteps(deploymentProcess, command.Steps, cancellationToken);
            deploymentProcess.ClearSteps();
            deploymentProcess.ValidationResult.Errors.Clear();
            deploymentProcess.AddProcessElements(processElements);

            // DomainValidationException is given the whole ValidationResult, not a single message,
            // so the caller receives every recorded error.
            if (!deploymentProcess.ValidationResult.IsValid)
            {
                throw new DomainValidationException(deploymentProcess.ValidationResult);
            }
        }
    }
}
