/*
 * Generic paged list reply with schemas fixed to the list-response URN. It holds totalResults,
 * itemsPerPage, startIndex and resources of type T; the counts stay 0 and resources stays null
 * until the caller sets them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimListResponse<T> : ScimResource
    {
        public ScimListResponse() : base(new List<string> { "urn:ietf:params:scim:api:messages:2.0:ListResponse" })
        {
        }

        [JsonProperty(PropertyName = "totalResults")]
        public int TotalResults { get; set; }
        [JsonProperty(PropertyName = "itemsPerPage")]
        public int ItemsPerPage { get; set; }

        [JsonProperty(PropertyName = "startIndex")]
        public int StartIndex { get; set; }
        [JsonProperty(PropertyName = "resources")]
        public List<T> Resources { get; set; }
    }
}
