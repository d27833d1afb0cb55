/*
 * Builds space-scoped certificate templates covering search and paging, export, archive state,
 * usages and replacement.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class CertificateRoutes : SpaceScopedRoutes
    {
        public CertificateRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Template and Index share one query list; only Template has the optional {/id} segment.
        /// </summary>
        public string Template => Route("certificates{/id}{?skip,take,search,archived,tenant,firstResult,orderBy,ids,partialName}");
        public string Index => Route("certificates{?skip,take,search,archived,tenant,firstResult,orderBy,ids,partialName}");
        public string Get => Route("certificates/{id}");
        public string All => Route("certificates/all");
        /// <summary>
        /// Export options such as format and includePrivateKey travel as query values rather than
        /// path segments.
        /// </summary>
        public string Export => Route("certificates/{id}/export{?format,password,includePrivateKey,pemOptions}");
        public string Archive => Route("certificates/{id}/archive");
        public string Unarchive => Route("certificates/{id}/unarchive");
        public string Usages => Route("certificates/{id}/usages");
        public string Replace => Route("certificates/{id}/replace");
    }
}
