/*
 * Builds the step-template search list from three sources: user-facing, non-obsolete built-in
 * action definitions, templates installed in the database, and community templates not yet
 * installed. Community templates are loaded only when the features configuration enables them.
 * When they are off, the list is empty, so no community entries appear and no installed template
 * reports an update. Callers without ActionTemplateView get built-ins and uninstalled community
 * templates only. Other callers also see installed templates, each flagged with whether its linked
 * community template has a newer version.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class ActionTemplatesSearchResponder : CustomActionResponder<ActionTemplatesSearchResponder>
    {
        private readonly BuiltinStepComparer builtinStepComparer;
        private readonly ActionTemplateRoutes actionTemplateRoutes;
        private readonly CommunityActionTemplateRoutes communityActionTemplateRoutes;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;
        static readonly OctopusJsonRegistration<IEnumerable<ActionTemplateSearchResource>> TemplatesRegistration = RegisterReturnedResponse<IEnumerable<ActionTemplateSearchResource>>(Nancy.HttpStatusCode.OK);
        readonly IRelationalTransaction transaction;
        readonly IEnumerable<IDeploymentActionDefinition> builtinTemplateDefinitions;

        public ActionTemplatesSearchResponder(IRelationalTransaction transaction,
            IEnumerable<IDeploymentActionDefinition> builtinTemplateDefinitions,
            BuiltinStepComparer builtinStepComparer,
            ActionTemplateRoutes actionTemplateRoutes,
            CommunityActionTemplateRoutes communityActionTemplateRoutes,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.builtinTemplateDefinitions = builtinTemplateDefinitions;
            this.builtinStepComparer = builtinStepComparer;
            this.actionTemplateRoutes = actionTemplateRoutes;
            this.communityActionTemplateRoutes = communityActionTemplateRoutes;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        // Anyone can search actions and action templates
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var builtinActionTemplate = GetBuiltinActionTemplates();

            var featuresConfiguration = transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);

            var communityActionTemplates = featuresConfiguration.IsCommunityActionTemplatesEnabled
                ? transaction.Query<CommunityActionTemplate>().ToList()
                : new List<CommunityActionTemplate>();

            var installedTemplates = transaction.Query<ActionTemplate>().ToList();
            // Installed templates are needed here to drop community templates that already have an
            // installed copy.
            var communityActionTemplate = GetCommunityActionTemplates(communityActionTemplates, installedTemplates);

            // Without ActionTemplateView the installed templates are left out of the response,
            // although they were still queried to filter the community list.
            if (!singlePartitionPrincipal.IsAuthorizedFor(Permission.ActionTemplateView))
            {
                return TemplatesRegistration.ReturnOctopusJson(this, builtinActionTemplate.Union(communityActionTemplate).ToList());
            }

            // Enumerable.Union yields items in first-seen order, so the result lists built-ins
            // first, then installed templates by name, then uninstalled community templates by
            // name.
            return TemplatesRegistration.ReturnOctopusJson(this, builtinActionTemplate
                .Union(GetInstalledActionTemplates(installedTemplates, communityActionTemplates).Union(communityActionTemplate)
                .ToArray()));
        }

        private IEnumerable<ActionTemplateSearchResource> GetInstalledActionTemplates(IEnumerable<ActionTemplate> installedTemplates, IEnumerable<CommunityActionTemplate> communityTemplates)
        {
            // Keyed by community template id so HasUpdate can find each installed template's
            // source with one lookup.
            var communityStepTemplatesLookup = communityTemplates.ToDictionary(t => t.Id, t => t);
            //List of installed action templates
            return installedTemplates
                .OrderBy(t => t.Name)
                .Select(at => new ActionTemplateSearchResource { Id = at.Id, Type = at.ActionType, Name = at.Name, Description = at.Description, IsInstalled = true, Links = LogoLinkForInstalledTemplate(at.Id), HasUpdate = HasUpdate(at, communityStepTemplatesLookup), CommunityActionTemplateId = at.CommunityActionTemplateId });
        }

        /// <summary>
        /// One logo route serves two kinds of entry: built-ins pass their action type as typeOrId,
        /// and installed templates pass their id.
        /// </summary>
        private LinkCollection LogoLinkForInstalledTemplate(string typeOrId)
        {
            return new LinkCollection().Add("Logo", UrlTemplate.Resolve(actionTemplateRoutes.Logo, new { typeOrId }));
        }

        /// <summary>
        /// Uninstalled community templates use the community logo route, keyed by the community
        /// template id.
        /// </summary>
        private LinkCollection LogoLinkForCommunityTemplate(string templateId)
        {
            return new LinkCollection().Add("Logo", UrlTemplate.Resolve(communityActionTemplateRoutes.Logo, new { id = templateId }));
        }

        /// <summary>
        /// An update exists only when the template links to a community template that is present in
        /// the lookup and has a higher version. For example, installed version 3 against community
        /// version 5 gives true. A link to a community template missing from the lookup, as when
        /// the feature is off, gives false.
        /// </summary>
        private static bool HasUpdate(ActionTemplate installedTemplate, Dictionary<string, CommunityActionTemplate> communityStepsLookup)
        {
            if (!installedTemplate.IsBasedOnCommunityTemplate())
                return false;

            if (!communityStepsLookup.TryGetValue(installedTemplate.CommunityActionTemplateId, out var communityActionTemplate))
                return false;

            return installedTemplate.Version < communityActionTemplate.Version;
        }

        /// <summary>
        /// Built-ins are marked both installed and built-in and carry no Id, and their ordering is
        /// left to BuiltinStepComparer.
        /// </summary>
        private IEnumerable<ActionTemplateSearchResource> GetBuiltinActionTemplates()
        {
            return builtinTemplateDefinitions
                .Where(d => d.IsUserFacing && !IsObsolete(d))
                .OrderBy(d => d, builtinStepComparer)
                .Select(d => new ActionTemplateSearchResource { Type = d.ActionType, Name = d.Name, Description = d.Description, IsInstalled = true, IsBuiltIn = true, Links = LogoLinkForInstalledTemplate(d.ActionType) });

        }

        /// <summary>
        /// Both tests use the definition's concrete runtime type rather than the interface.
        /// </summary>
        private static bool IsObsolete(IDeploymentActionDefinition deploymentActionDefinition)
        {
            var deploymentActionDefinitionType = deploymentActionDefinition.GetType();
            return
                deploymentActionDefinitionType.IsDecoratedWith<System.ObsoleteAttribute>() ||
                deploymentActionDefinitionType == typeof(Server.Orchestration.ServerTasks.Deploy.ObsoleteActionDefinition);
        }

        IEnumerable<ActionTemplateSearchResource> GetCommunityActionTemplates(IEnumerable<CommunityActionTemplate> communityTemplates, IEnumerable<ActionTemplate> installedTemplates)
        {
            // The set holds the community ids that installed templates link to, so a community
            // template leaves the uninstalled list once any installed template links to it.
            var installedTemplatesLookup = installedTemplates.Where(t => t.IsBasedOnCommunityTemplate()).Select(t => t.CommunityActionTemplateId).ToHashSet();
            // Results are sorted by name after filtering. Each one is marked not installed, and
            // its own id also serves as its community id.
            return communityTemplates.Where(t => !installedTemplatesLookup.Contains(t.Id))
                .Select(t => new ActionTemplateSearchResource
                {
                    Id = t.Id,
                    Type = t.ActionType,
                    Name = t.Name,
                    Author = t.Author,
                    Description = t.Description,
                    IsInstalled = false,
                    Category = t.Category,
                    CommunityActionTemplateId = t.Id,
                    Links = LogoLinkForCommunityTemplate(t.Id)
                }).OrderBy(t => t.Name);
        }
    }
}
