/*
 * Applies an edit to an existing process template. After the feature toggle and license checks, it
 * loads the template by the command's Id and overwrites its name, description, icon, steps and
 * parameters from the command. It then validates the changed template and writes it back through
 * the document store. Validation runs on the edited in-memory template, so nothing is stored when
 * any failure is found. The response is the updated template turned into a resource by the
 * injected creator.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.ProcessTemplates.Updaters;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class ModifyProcessTemplateBffCommandHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
                                                        IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
                                                        ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
                                                        ProcessTemplateProcessStepConverter processTemplateProcessStepConverter,
                                                        IDocumentValidator<ProcessTemplate> processTemplateProcessValidator,
                                                        IControlTypeRegistry controlTypeRegistry,
                                                        IGitTransactionMetadata gitTransactionMetadata,
                                                        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        : IHandleCommand<ModifyProcessTemplateBffCommand, ModifyProcessTemplateBffResponse>
    {
        public async Task<ModifyProcessTemplateBffResponse> Handle(ModifyProcessTemplateBffCommand command, CancellationToken cancellationToken)
        {
            // A disabled toggle surfaces as EntityNotFoundException, so callers get the same
            // result as for a missing template. The license check only runs once the toggle
            // passes.
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                // Because we are hiding the feature behind a flag, we need to return a 404 when the feature is not enabled
                throw new EntityNotFoundException();
            }

            processTemplatesLicenseChecker.CheckProcessTemplates();

            //Find the process template to update
            var processTemplate = await processTemplateDocumentStore.GetAsync(command.Id, cancellationToken);

            // Changes are applied before validation so the validator judges the edited state, not
            // the stored one.
            await ChangeProcessTemplateProperties(processTemplate, command, cancellationToken);

            var validationFailures = await GetValidationFailures(processTemplate, cancellationToken);

            // Any single failure aborts the command before Update. All failures are wrapped
            // together in one FluentValidation result.
            if (validationFailures.Any())
            {
                throw new ValidationException(new FluentValidation.Results.ValidationResult(validationFailures));
            }

            // A null ChangeDescription leaves the commit message untouched. When present, the
            // message is set on the transaction metadata before Update is called.
            if (command.ChangeDescription != null)
            {
                gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
            }

            //Update the process template to the document store
            await processTemplateDocumentStore.Update(processTemplate, cancellationToken);

            //Create the response with the updated process template
            return new ModifyProcessTemplateBffResponse(
                processTemplateResourceCreator.Create(processTemplate));
        }

        /// <summary>
        /// Returns every validator error as an array. An empty array means the template passed
        /// validation.
        /// </summary>
        async Task<FluentValidation.Results.ValidationFailure[]> GetValidationFailures(ProcessTemplate processTemplate,
                                                                                       CancellationToken cancellationToken)
        {
            var validationResult = await processTemplateProcessValidator.ValidateAsync(processTemplate, cancellationToken);
            return validationResult.Errors.ToArray();
        }

        /// <summary>
        /// Each property is replaced rather than merged. A null Icon removes the icon, and steps
        /// and parameters are cleared before the new ones are added, so the command must carry the
        /// full lists it wants kept.
        /// </summary>
        async Task ChangeProcessTemplateProperties(ProcessTemplate processTemplate, ModifyProcessTemplateBffCommand command, CancellationToken cancellationToken)
        {
            processTemplate.ChangeName(command.Name);
            processTemplate.ChangeDescription(command.Description);
            if (command.Icon == null)
                processTemplate.RemoveIcon();
            else
                processTemplate.ChangeIcon(command.Icon.Id, command.Icon.Color);

            //Convert the steps to the correct step types (Steps that require a worker would need to be changed)
            var steps = await processTemplateProcessStepConverter.ConvertSteps(processTemplate, command.Steps, cancellationToken);
            // ConvertSteps has already run against the template while it still held its old steps,
            // because clearing only happens here.
            processTemplate.ClearSteps();
            processTemplate.AddSteps(steps);

            //Update the rest of the process template properties
            var parameters = command.Parameters
                                    .Select(x => x.ToModel(controlTypeRegistry))
                                    .ToList();

            // ToList forces every parameter through ToModel before the old ones are cleared, so an
            // exception during mapping leaves the parameter list unchanged in memory.
            processTemplate.ClearParameters();
            processTemplate.AddParameters(parameters);
        }
    }
}
