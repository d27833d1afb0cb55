/*
 * Updates an already installed community action template over PUT. Inside a relational-store
 * transaction, the installer resolved in the space chosen by the optional spaceId runs Update,
 * using the injected validators as its check. The updated template is returned as a 200 resource.
 * A template that fails validation or has not been installed yet becomes a 400, and other
 * exceptions leave the using block and propagate.
 */
using System.Collections.Generic;
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Api.Actions
{
    public class CommunityActionTemplateInstallationPutActionResponder : CustomActionWithIdResponder<CommunityActionTemplateInstallationPutActionResponder>
    {
        /// <summary>
        /// Unlike the POST responder, success is 200 with no Location header.
        /// </summary>
        static readonly OctopusJsonRegistration<ActionTemplateResource> actionTemplateResponse =
            RegisterReturnedResponse<ActionTemplateResource>(HttpStatusCode.OK);
        static readonly BadRequestRegistration templateNotInstalledResponse =
            RegisterBadRequest("Action template not yet installed.");
        static readonly BadRequestRegistration templateNotValidResponse =
            RegisterBadRequest("Action template not valid.");
        static readonly ParameterProperty<string> spaceIdParameter =
            RegisterParameter<string>("spaceId", "ID of the space", false);
        private readonly IEnumerable<IDocumentValidator> validators;
        private readonly ISpaceContextSwitcher spaceContextSwitcher;
        /// <summary>
        /// Used only to open the transaction that wraps the whole update.
        /// </summary>
        private readonly IOctopusRelationalStore octopusRelationalStore;

        public CommunityActionTemplateInstallationPutActionResponder(IEnumerable<IDocumentValidator> validators, ISpaceContextSwitcher spaceContextSwitcher, IOctopusRelationalStore octopusRelationalStore)
        {
            this.validators = validators;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.octopusRelationalStore = octopusRelationalStore;
        }
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The transaction is opened before the space is resolved and spans the installer's
            // Update. It is flagged retriable for delete and select operations and is disposed
            // whenever the block exits, whether on success, on a mapped 400 or on an unhandled
            // exception.
            using (octopusRelationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select))
            {
                var spacePartitionsDefinition = SpaceRequestParameterConvention.ResolveSpacePartitionsDefinition(spaceIdParameter.GetValue(this));
                try
                {
                    var result = spaceContextSwitcher.PerformInSpaceContext<CommunityActionTemplateInstaller, ActionTemplate>(spacePartitionsDefinition, 
                        installer => installer.Update(id, template => ValidateModel(validators, template)));
                    var resource = ResourceMapper.ConvertTo<ActionTemplateResource>(result);
                    return actionTemplateResponse.ReturnOctopusJson(this, resource);
                }
                catch (TemplateValidationException ex)
                {
                    return templateNotValidResponse.Response(ex.ValidationResult);
                }
                catch (TemplateNotInstalledException ex)
                {
                    // The message names the template reported by the exception, not the requested
                    // id.
                    return templateNotInstalledResponse.Response($"{ex.TemplateName} is not yet installed.");
                }
            }
        }
    }
}
