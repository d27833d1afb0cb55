/*
 * Installs a community action template into a space over POST. The optional spaceId query value
 * selects the space partitions, and a CommunityActionTemplateInstaller resolved inside that
 * space's context performs the install, using this responder's validators as its check. The stored
 * template is mapped to a resource and returned as 201 with a Location header. An existing
 * installation or a template that fails validation is turned into a 400 response; other exceptions
 * propagate.
 */
using System;
using System.Collections.Generic;
using Autofac;
using FluentValidation.Results;
using Nancy;
using Nancy.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Api.Actions
{
    public class CommunityActionTemplateInstallationPostActionResponder : CustomActionWithIdResponder<CommunityActionTemplateInstallationPostActionResponder>
    {
        static readonly OctopusJsonRegistration<ActionTemplateResource> ActionTemplateResource =
            RegisterReturnedResponse<ActionTemplateResource>(HttpStatusCode.Created);
        static readonly BadRequestRegistration AlreadyInstalledResponse =
            RegisterBadRequest("Action Template already installed.");
        static readonly BadRequestRegistration TemplateInvalidResponse =
            RegisterBadRequest("Action Template is invalid.");
        /// <summary>
        /// Optional, so ResolveSpacePartitionsDefinition receives whatever value the request
        /// carries, including none.
        /// </summary>
        static readonly ParameterProperty<string> SpaceIdParameter =
            RegisterParameter<string>("spaceId", "ID of the space", false);
        private readonly IEnumerable<IDocumentValidator> validators;
        private readonly ISpaceContextSwitcher spaceContextSwitcher;

        public CommunityActionTemplateInstallationPostActionResponder(IEnumerable<IDocumentValidator> validators, ISpaceContextSwitcher spaceContextSwitcher)
        {
            this.validators = validators;
            this.spaceContextSwitcher = spaceContextSwitcher;
        }
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var spacePartitionsDefinition = SpaceRequestParameterConvention.ResolveSpacePartitionsDefinition(SpaceIdParameter.GetValue(this));
            try
            {
                // The installer runs inside the chosen space's context and is handed a callback
                // that runs ValidateModel with the injected validators on the template it builds.
                var actionTemplate = spaceContextSwitcher.PerformInSpaceContext<CommunityActionTemplateInstaller, ActionTemplate>(spacePartitionsDefinition, 
                    installer => installer.Install(id, template => ValidateModel(validators, template)));
                var templateResource = ResourceMapper.ConvertTo<ActionTemplateResource>(actionTemplate);
                // The Location header is the absolute URL built from the mapped resource's Self
                // link, so that link must be present.
                return ActionTemplateResource.ReturnOctopusJson(this, templateResource).WithHeader("Location", Context.ToFullPath(templateResource.Links["Self"]));
            }
            catch (TemplateAlreadyInstalledException ex)
            {
                // The message names the template reported by the exception, not the requested id.
                return AlreadyInstalledResponse.Response($"'{ex.TemplateName}' is already installed.");
            }
            catch (TemplateValidationException ex)
            {
                // The validation result from the exception is returned with the 400.
                return TemplateInvalidResponse.Response(ex.ValidationResult);
            }
        }
    }
}
