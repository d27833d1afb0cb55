/*
 * Patch request body: the schemas list comes from the caller and is passed to ScimResource rather
 * than fixed. The required operations list is serialized under the key operations.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimPatchOp : ScimResource
    {
        public ScimPatchOp(List<PatchOperation> operations, List<string> schemas) : base(schemas)
        {
            Operations = operations;
        }

        [JsonProperty(PropertyName = "operations")]
        [Required]
        public List<PatchOperation> Operations { get; set; }
        
        [JsonIgnore]
        public static readonly string PatchOpResourceSchema = "urn:ietf:params:scim:api:messages:2.0:PatchOp";
    }
}
