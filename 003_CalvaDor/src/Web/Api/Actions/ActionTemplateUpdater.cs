/*
 * Overwrites an action template's metadata, parameters, properties and packages with those of a
 * community template, links the two by id, then applies package backwards-compatibility to the
 * result.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class ActionTemplateUpdater
    {
        public static void Update(OctopusProjectFeed octopusProjectFeed, ActionTemplate actionTemplate, CommunityActionTemplate communityActionTemplate)
        {
            // The snapshot is taken before any field changes, so the polyfill at the end receives
            // the pre-update state along with the updated template.
            var actionTemplateSnapshot = actionTemplate.TakeSnapshot();

            actionTemplate.Description = communityActionTemplate.Description;
            actionTemplate.Name = communityActionTemplate.Name;
            actionTemplate.Version = communityActionTemplate.Version;
            actionTemplate.ActionType = communityActionTemplate.ActionType;
            actionTemplate.CommunityActionTemplateId = communityActionTemplate.Id;

            // Each collection is cleared before copying, so entries absent from the community
            // template are dropped rather than merged.
            actionTemplate.Parameters.Clear();
            actionTemplate.Parameters.AddRange(communityActionTemplate.Parameters);

            actionTemplate.Properties.Clear();
            actionTemplate.Properties.AddRange(communityActionTemplate.Properties);

            actionTemplate.Packages.Clear();
            actionTemplate.Packages.AddRange(communityActionTemplate.Packages);

            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(octopusProjectFeed, actionTemplate, actionTemplateSnapshot);
        }
    }
}
