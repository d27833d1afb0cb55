/*
 * Variable routes inside the current space, including name lookup, preview and scope-value routes.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class VariableRoutes : SpaceScopedRoutes
    {
        public VariableRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template
            => Route("variables{/id}{?ids}");

        public string Get => Route("variables/{id}");

        /// <summary>
        /// The path variable here is ownerId, not id, so it must be resolved with an ownerId value.
        /// </summary>
        public string ScopeValues => Route("variables/scope-values/{ownerId}");

        public string Names => Route("variables/names{?project,projectEnvironmentsFilter}");

        /// <summary>
        /// Every preview filter is an optional query variable.
        /// </summary>
        public string Preview
            => Route("variables/preview{?project,environment,channel,tenant,action,machine,role}");

        public string NonPrintableChars => Route("variables/nonPrintableChars");
    }
}
