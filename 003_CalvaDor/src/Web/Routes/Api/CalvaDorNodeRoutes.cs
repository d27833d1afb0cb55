/*
 * Builds system-level routes for server nodes: list, ping, summary, single lookup and per-node
 * details.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class CalvaDorNodeRoutes : SystemRoutes
    {
        public string Template => Route("calvadornodes{/id}{?skip,take,ids,partialName}");
        public string Index => Route("calvadornodes{?skip,take,ids,partialName}");
        /// <summary>
        /// Ping and Summary are fixed paths with no id placeholder.
        /// </summary>
        public string Ping => Route("calvadornodes/ping");

        public string Details => Route("calvadornodes/{id}/details");
        public string Get => Route("calvadornodes/{id}");
        public string Summary => Route("calvadornodes/summary");
    }
}
