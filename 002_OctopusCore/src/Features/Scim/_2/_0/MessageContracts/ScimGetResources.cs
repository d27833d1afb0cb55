/*
 * Base for list requests: optional count, startIndex and filter values stay null when absent, so
 * that GetPaginationValues can apply the defaults of 10 and 1.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public abstract class ScimGetResources
    {
        public const int DefaultCount = 10;
        public const int DefaultStartIndex = 1;

        [JsonProperty(PropertyName = "count")]
        [Optional]
        public int? Count { get; set; }

        [JsonProperty(PropertyName = "startIndex")]
        [Optional]
        public int? StartIndex { get; set; }

        [JsonProperty(PropertyName = "filter")]
        [Optional]
        public string Filter { get; set; }
    }
}
