/*
 * Builds system-level configuration routes: index, an optional-id template, and per-id values and
 * metadata.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ConfigurationRoutes : SystemRoutes
    {
        public string Index => Route("configuration");
        /// <summary>
        /// {/id} expands to nothing when id is unset, so this template also yields the bare index
        /// path.
        /// </summary>
        public string Template => Route("configuration{/id}");

        public string Get => Route("configuration/{id}");
        public string Values => Route("configuration/{id}/values");
        public string Metadata => Route("configuration/{id}/metadata");
    }
}
