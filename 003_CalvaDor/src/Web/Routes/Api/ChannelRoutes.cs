/*
 * Builds space-scoped channel templates, including a version-rule test and a paged release list
 * per channel.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ChannelRoutes : SpaceScopedRoutes
    {
        public ChannelRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("channels{/id}{?skip,take,ids,partialName}");
        public string Get => Route("channels/{id}");
        /// <summary>
        /// The rule test sits under channels/ with no id segment; all of its inputs are query
        /// values.
        /// </summary>
        public string VersionRuleTest => Route("channels/rule-test{?version,versionRange,preReleaseTag,feetType}");
        public string GetReleases => Route("channels/{id}/releases{?skip,take,searchByVersion}");
        public string Index => Route("channels{?skip,take,ids,partialName}");
    }
}
