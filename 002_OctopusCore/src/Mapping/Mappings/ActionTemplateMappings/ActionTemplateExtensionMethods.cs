/*
 * Maps an action template, or one stored version of it, to its API resource. It copies scalar
 * fields and modification metadata and builds space-scoped links. It converts packages, git
 * dependencies, properties and parameters, and sets step-package inputs only when the template
 * comes from a step package and has inputs. The logo link is built differently for a versioned
 * template than for the current one. A template without a space id is rejected with an
 * ArgumentException before any mapping happens.
 */
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Mapping.Mappings.ActionTemplateMappings
{
    public static class ActionTemplateExtensionMethods
    {
        public static ActionTemplateResource ToActionTemplateResource([NotNull] this IActionTemplate source)
        {
            return MapToResource(source);
        }

        /// <summary>
        /// Keeps each property key and converts its value with ToResource. The projection is lazy
        /// and runs when AddRange enumerates it.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, PropertyValueResource>> ReadProperties(PropertiesDictionary properties)
        {
            return properties.Select(p => new KeyValuePair<string, PropertyValueResource>(p.Key, p.Value.ToResource()));
        }

        static Href GetActionTemplateLogoUrl(IActionTemplate template, ActionTemplateRoutes actionTemplateRoutes, SpaceId spaceId)
        {
            // A versioned template's logo uses the versioned route keyed by id and version.
            // Otherwise the logo comes from the mixed-space v2 route, ignoring the passed routes.
            // Both carry a cache-buster key made from the template.
            return template is ActionTemplateVersion actionTemplateVersion
                ? actionTemplateRoutes.VersionedLogo.Resolve(new { actionTemplateId = actionTemplateVersion.Id, version = actionTemplateVersion.Version, cacheBuster = CacheBuster.MakeKey(actionTemplateVersion) })
                : Route.Api.ForMixed(spaceId).ActionTemplatesV2.Logo.Resolve(new { actionTemplateId = template.Id, cacheBuster = CacheBuster.MakeKey(template) });
        }

        static ActionTemplateResource MapToResource(IActionTemplate source)
        {
            // The throw expression stops mapping before any routes are built, since every link
            // below needs the space id.
            var spaceId = source.SpaceId ?? throw new ArgumentException($"{nameof(ActionTemplateExtensionMethods)} requires a spaceId to be set on the source object.");
            var gitDependencies = source.GitDependencies.Select(gr => gr.ToGitDependencyResource());
            var m = source.GetMetadata();
            var routes = Route.Api.ForSpace(spaceId).ActionTemplates;

            // Self, ActionsUpdate and ActionsBulkUpdate are fully resolved, whereas Usage and
            // Versions use ResolvePartial.
            var actionTemplateResource = new ActionTemplateResource
            {
                Id = source.Id,
                Name = source.Name,
                Description = source.Description,
                ActionType = source.ActionType,
                Version = source.Version,
                CommunityActionTemplateId = source.CommunityActionTemplateId,
                StepPackageVersion = source.StepPackageVersion,
                SpaceId = source.SpaceId,
                LastModifiedBy = m.LastModifiedBy,
                LastModifiedOn = m.LastModifiedOn,
                Links = LinkCollection.Self(routes.Get.Resolve(new { actionTemplateId = source.Id }))
                    .Add("Usage", routes.Usage.ResolvePartial(new { actionTemplateId = source.Id }))
                    .Add("Logo", GetActionTemplateLogoUrl(source, routes, spaceId))
                    .Add("ActionsUpdate", routes.ActionsUpdate.Resolve(new { actionTemplateId = source.Id }))
                    .Add("ActionsBulkUpdate", routes.ActionsBulkUpdate.Resolve(new { actionTemplateId = source.Id }))
                    .Add("Versions", routes.Versions.ResolvePartial(new { actionTemplateId = source.Id })),
                Packages = new PackageReferenceCollectionResource(source.Packages.ToPackageReferenceCollectionResource()),
                GitDependencies = new GitDependencyCollectionResource(gitDependencies)
            };
            // Properties and Parameters are filled after construction through AddRange rather than
            // assigned in the initialiser.
            actionTemplateResource.Properties.AddRange(ReadProperties(source.Properties));

            var parameters = source.Parameters.Select(p => p.ToActionTemplateParameterResource());
            actionTemplateResource.Parameters.AddRange(parameters);

            // Inputs stays null for templates not from a step package, or for step-package
            // templates whose Inputs is null.
            actionTemplateResource.Inputs = source.IsFromStepPackage() && source.Inputs != null ? new StepPackageInputsResource(source.Inputs.Value) : null;

            return actionTemplateResource;
        }
    }
}
