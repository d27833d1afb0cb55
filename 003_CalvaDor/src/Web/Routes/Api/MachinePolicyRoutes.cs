/*
 * Builds space-scoped machine policy templates, including an id-free template route and paged
 * machines and workers per policy.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class MachinePolicyRoutes : SpaceScopedRoutes
    {
        public MachinePolicyRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("machinepolicies{/id}{?skip,take,ids,partialName}");
        public string Index => Route("machinepolicies{?skip,take,ids,partialName}");

        public string Get => Route("machinepolicies/{id}");
        /// <summary>
        /// GetTemplate has no id segment, unlike Get, so it names no particular policy.
        /// </summary>
        public string GetTemplate => Route("machinepolicies/template");
        public string Machines => Route("machinepolicies/{id}/machines{?skip,take}");
        public string Workers => Route("machinepolicies/{id}/workers{?skip,take}");
    }
}
