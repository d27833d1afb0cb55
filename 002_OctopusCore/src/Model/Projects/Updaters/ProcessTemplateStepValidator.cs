/*
 * Validates a process template usage by trying to expand it, and turns a validation failure during
 * expansion into a result instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.Updaters
{
    public class ProcessTemplateStepValidator
    {
        readonly IProcessTemplateStepExpander processTemplateStepExpander;
        readonly DeploymentStepValidator.Factory deploymentStepValidatorFactory;

        public ProcessTemplateStepValidator(
            IProcessTemplateStepExpander processTemplateStepExpander,
            DeploymentStepValidator.Factory deploymentStepValidatorFactory)
        {
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.deploymentStepValidatorFactory = deploymentStepValidatorFactory;
        }

        /// <summary>
        /// The usage index, space, project and runbook flag are passed unchanged to the expander.
        /// </summary>
        public async Task<ValidationResult> Validate(
            ProcessTemplateUsage processTemplateUsage,
            int ptuIndex,
            SpaceId spaceId,
            ProjectId projectId,
            bool isRunbook,
            CancellationToken cancellationToken)
        {
            try
            {
                // The expanded steps are discarded; a successful expansion alone yields an empty,
                // valid result.
                await processTemplateStepExpander.Expand(processTemplateUsage, ptuIndex, spaceId, projectId, isRunbook, cancellationToken);
                return new ValidationResult();
            }
            catch (ValidationException e)
            {
                // Only a ValidationException is turned into the result it carries; any other
                // exception, cancellation included, reaches the caller.
                return e.Result;
            }
        }
    }
}
