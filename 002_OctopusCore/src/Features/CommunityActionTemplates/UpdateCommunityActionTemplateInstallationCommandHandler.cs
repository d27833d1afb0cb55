/*
 * Handles the command that updates an installed community action template. It chooses the space to
 * work in, runs the installer's update inside that space's context with a validation callback, and
 * maps the result to a resource. Validation and not-installed failures are turned into domain
 * exceptions for the caller.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using FluentValidation;
using FluentValidation.Results;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CommunityActionTemplateId = Octopus.Core.Model.Projects.CommunityActionTemplateId;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    public class UpdateCommunityActionTemplateInstallationCommandHandler : IHandleCommand<UpdateCommunityActionTemplateInstallationCommand, UpdateCommunityActionTemplateInstallationResponse>
    {
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly IValidator<ActionTemplate> actionTemplateValidator;
        readonly IReadOnlyDocumentStore<Model.Spaces.Space, string> spaceDocumentStore;

        public UpdateCommunityActionTemplateInstallationCommandHandler(
            ISpaceContextSwitcher spaceContextSwitcher, 
            IValidator<ActionTemplate> actionTemplateValidator,
            IReadOnlyDocumentStore<Model.Spaces.Space, string> spaceDocumentStore)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.actionTemplateValidator = actionTemplateValidator;
            this.spaceDocumentStore = spaceDocumentStore;
        }

        public async Task<UpdateCommunityActionTemplateInstallationResponse> Handle(
            UpdateCommunityActionTemplateInstallationCommand command, 
            CancellationToken cancellationToken)
        {
            // GetDefaultSpace is called only when no space id was supplied, because the
            // conditional evaluates just one branch. A supplied id skips the space query entirely.
            var partitionsToSearch = command.ActionTemplateSpaceId != null
                ? SpacePartitionsDefinition.SpecificSpace(command.ActionTemplateSpaceId)
                : SpacePartitionsDefinition.DefaultSpace(GetDefaultSpace());

            try
            {
                var actionTemplateResource = await spaceContextSwitcher.PerformInSpaceContext(
                    partitionsToSearch,
                    async (ILifetimeScope scope, CancellationToken ct) =>
                    {
                        // The installer is resolved from the scope that PerformInSpaceContext
                        // provides, not from the handler's own constructor. Its dependencies
                        // therefore come from the space-specific scope.
                        var communityActionTemplateInstaller = scope.Resolve<CommunityActionTemplateInstaller>();
                        var actionTemplate = await communityActionTemplateInstaller.Update(
                            command.Id.Value,
                            ValidateActionTemplate,
                            ct);
                        return actionTemplate.ToActionTemplateResource();
                    },
                    cancellationToken);
                return new UpdateCommunityActionTemplateInstallationResponse(actionTemplateResource);
            }
            catch (TemplateValidationException ex)
            {
                // With several validation errors, all of their messages go into one aggregate
                // exception. With exactly one, it becomes a plain DomainException. With zero
                // errors, Single would throw InvalidOperationException instead.
                if (ex.ValidationResult.Errors.Count > 1)
                {
                    throw new Model.AggregateDomainException(ex.ValidationResult.Errors.Select(e => e.ErrorMessage).ToArray());
                }
                throw new Model.Exceptions.DomainException(ex.ValidationResult.Errors.Single().ErrorMessage);
            }
            catch (TemplateNotInstalledException ex)
            {
                // The message is the template name followed by " is not yet installed."
                throw new Model.Exceptions.DomainException(ex.TemplateName + " is not yet installed.");
            }
        }

        /// <summary>
        /// Passed to the installer as a callback, so validation runs on the template the installer
        /// produces, using the injected validator.
        /// </summary>
        ValidationResult ValidateActionTemplate(ActionTemplate actionTemplate)
        {
            return actionTemplateValidator.Validate(actionTemplate);
        }
        
        /// <summary>
        /// Queries spaces with all permissions so the current user's rights do not hide the default
        /// one. SingleOrDefault returns null when no space is flagged default and throws when more
        /// than one is.
        /// </summary>
        Model.Spaces.Space GetDefaultSpace() =>
            spaceDocumentStore.AsUserWithAllPermissions().Query().SingleOrDefault(s => s.IsDefault);
    }
}
