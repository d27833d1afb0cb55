/*
 * Handles the install command by running CommunityActionTemplateInstaller.Install inside the
 * target space's context and mapping the result to a resource. The target is the space named on
 * the command, or the space marked IsDefault when none is named. The installer is resolved from
 * the scope the context switcher hands in, so it and its lazily read space partition belong to
 * that space. Installer exceptions for an existing install and for validation failures are
 * rethrown as domain exceptions with readable messages.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    public class InstallCommunityActionTemplateCommandHandler : IHandleCommand<InstallCommunityActionTemplateCommand, InstallCommunityActionTemplateResponse>
    {
        private readonly ISpaceContextSwitcher spaceContextSwitcher;
        private readonly IValidator<ActionTemplate> actionTemplateValidator;
        private readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;

        public InstallCommunityActionTemplateCommandHandler(
            ISpaceContextSwitcher spaceContextSwitcher,
            IValidator<ActionTemplate> actionTemplateValidator,
            IReadOnlyDocumentStore<Space, string> spaceDocumentStore)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.actionTemplateValidator = actionTemplateValidator;
            this.spaceDocumentStore = spaceDocumentStore;
        }

        public async Task<InstallCommunityActionTemplateResponse> Handle(InstallCommunityActionTemplateCommand command, CancellationToken cancellationToken)
        {
            var spaceDefinition = command.ActionTemplateSpaceId != null
                ? SpacePartitionsDefinition.SpecificSpace(command.ActionTemplateSpaceId)
                : SpacePartitionsDefinition.DefaultSpace(GetDefaultSpace());

            try
            {
                // The installer must be resolved from this scope rather than injected, because its
                // space partition has to come from the target space's context.
                var resource = await spaceContextSwitcher.PerformInSpaceContext(spaceDefinition,
                    async (ILifetimeScope scope, CancellationToken ct) => (await scope.Resolve<CommunityActionTemplateInstaller>().Install(command.Id.Value, ValidateActionTemplate, ct)).ToActionTemplateResource(), cancellationToken);

                return new InstallCommunityActionTemplateResponse(resource);
            }
            catch (TemplateAlreadyInstalledException x)
            {
                throw new DomainException($"'{x.TemplateName}' is already installed.");
            }
            catch (TemplateValidationException x)
            {
                // Several errors become one AggregateDomainException holding every message, and
                // exactly one error becomes a DomainException; for example two failed rules give
                // an aggregate with two messages.
                if (x.ValidationResult.Errors.Count > 1)
                    throw new AggregateDomainException(x.ValidationResult.Errors.Select(e => e.ErrorMessage).ToArray());

                throw new DomainException(x.ValidationResult.Errors.Single().ErrorMessage);
            }
        }

        /// <summary>
        /// Passed to Install as the validation delegate, so the injected FluentValidation validator
        /// checks the template after it is filled and before it is saved.
        /// </summary>
        private FluentValidation.Results.ValidationResult ValidateActionTemplate(ActionTemplate actionTemplate) => actionTemplateValidator.Validate(actionTemplate);

        /// <summary>
        /// Reads with all permissions; SingleOrDefault returns null when no space is marked default
        /// and throws when more than one is.
        /// </summary>
        private Space GetDefaultSpace() => spaceDocumentStore.AsUserWithAllPermissions().Query().SingleOrDefault(s => s.IsDefault);
    }
}
