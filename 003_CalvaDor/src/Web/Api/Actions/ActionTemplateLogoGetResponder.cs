using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nevermore;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using CalvaDor.Web.Extensions;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// Serves a logo either for a built-in action type or for a stored template, falling back
    /// through template version, latest template, community template and finally the action type's
    /// static logo.
    /// </summary>
    public class ActionTemplateLogoGetResponder : BaseLogoGetResponder<ActionTemplate, ActionTemplateLogoGetResponder>
    {
        static readonly ParameterProperty<string> TypeOrIdParameter = RegisterParameter<string>("typeOrId", "Action Type or ID of the action type logo", true);
        static readonly ParameterProperty<int?> VersionParameter = RegisterParameter<int?>("version", "Version of the action type logo", false);
        static readonly NotFoundRegistration NotFoundResponse = RegisterNotFound();
        readonly IOctopusRelationalStore store;
        readonly HashSet<string> actionTypes;

        public ActionTemplateLogoGetResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore, IEnumerable<IDeploymentActionDefinition> actionDefinitions)
            : base(store, attachmentStore, null, true)
        {
            this.store = store;

            // We can't inject the BuiltinActionTemplateProvider into the responder registration
            // because of circular dependency issues, so we calculate the list of actionTypes there.
            // Also this list is only calculated once, upon app loading. Adding a new action type will
            // require a restart or uninstall/install with one of the packages that adds a new action type.
            actionTypes = actionDefinitions.Select(ad => ad.ActionType).ToHashSet();
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select))
            {
                var typeOrId = TypeOrIdParameter.GetValue(this);
                if (string.IsNullOrWhiteSpace(typeOrId))
                {
                    return TypeOrIdParameter.BadRequestRegistration().Response();
                }

                // A value that matches a known action type is treated as a type before any id
                // lookup, so a template id equal to an action type name would never be reached.
                if (TryByType(typeOrId, out var logo))
                {
                    return ReturnStaticLogo(logo);
                }

                var idOrType = typeOrId;
                var version = VersionParameter.GetValue(this);
                var finder = new ActionTemplateVersionFinder(transaction);

                // Passing no version looks up the latest template for the id; with a version, a
                // missing version falls through to the latest below.
                var actionTemplate = finder.Find(idOrType, version);

                // If user requests logo for a particular version of action type
                // and no logo was found for this particular version, look for
                // the latest version of the action type instead
                if (actionTemplate == null)
                {
                    actionTemplate = finder.Find(idOrType);
                }

                // No action template meaning invalid version or id.
                // We ignore invalid action type as there still may be logos
                // for those action types
                if (actionTemplate == null)
                {
                    return NotFoundResponse.Response();
                }

                // Action template with their own logo
                if (actionTemplate.LogoAttachmentKey != null)
                {
                    return ReturnDynamicLogo(actionTemplate);
                }

                // Action template version without their own logo:
                //      - check if the action template is the latest version of the template
                //      - if no, find the latest version of the template and use its logo or its action type logo or staticLogo
                if (actionTemplate is ActionTemplateVersion actionTemplateVersion)
                {
                    // A versioned template without its own logo borrows the latest template's
                    // uploaded logo when it has one.
                    var latestActionTemplate = transaction.Load<ActionTemplate>(actionTemplateVersion.LatestActionTemplateId);
                    if (latestActionTemplate.LogoAttachmentKey != null)
                    {
                        return ReturnDynamicLogo(latestActionTemplate);
                    }
                }

                // Action template without their own logo
                // Use the action templated logo if possible
                if (actionTemplate.IsBasedOnCommunityTemplate())
                {
                    var communityActionTemplate = transaction.Load<CommunityActionTemplate>(actionTemplate.CommunityActionTemplateId);
                    return ReturnDynamicLogo(communityActionTemplate);
                }

                // Append existing action logo for newer versions of the action type
                if (!TryByType(actionTemplate.ActionType, out logo))
                {
                    return NotFoundResponse.Response("Logo for " + actionTemplate.ActionType + " action type doesn't exist.");
                }

                // Falls back to the action type's bundled logo and passes the type along, unlike
                // the static path, which uses one fixed ETag.
                return ReturnTemporarilyStaticLogo(logo, actionTemplate.ActionType);
            }
        }

        protected IResponseProvider ReturnStaticLogo(byte[] logo)
        {
            // The ETag is the same for every static logo, so cached responses depend on the static
            // content as a whole rather than on the requested type.
            var eTag = ETagHelper.GetStaticContentETag();

            Nancy.Response Get() => Response.AsBytes(() => new MemoryStream(logo), "image/svg+xml");

            return ReturnLogo(eTag, Get);
        }

        /// <summary>
        /// Returns true only when the type is registered and a bundled logo resource exists for it.
        /// </summary>
        bool TryByType(string typeOrId, out byte[] logo)
        {
            logo = null;
            if (!actionTypes.Contains(typeOrId))
            {
                return false;
            }

            // Resource names use underscores where action types use dots, so a type with dots maps
            // to a name with underscores.
            logo = LogoResources.ResourceManager.GetObject(typeOrId.Replace(".", "_")) as byte[];

            return logo != null;
        }
    }
}
