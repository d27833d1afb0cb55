using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReferenceCollection = CalvaDor.MessageContracts.ReferenceCollection;
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources
{
    public class ChannelVersionRuleResource : Resource
    {
        /// <summary>
        /// JSON properties without a matching member are kept here and written back out, so a
        /// legacy "Actions" field survives a round trip.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> additionalData;

        public ChannelVersionRuleResource()
        {
            ActionPackages = new List<DeploymentActionPackageResource>();
            this.additionalData = new Dictionary<string, JToken>();
        }

        [Writeable, Trim]
        public string VersionRange { get; set; }

        [Writeable, Trim]
        public string Tag { get; set; }
        
        [Writeable]
        // this is only the packages, depedent on the process, the actions might
        // differ, but that information is not contained in here
        public ICollection<DeploymentActionPackageResource> ActionPackages { get; set; }

        /// <summary>
        /// This is for backwards compatibility do not use.
        /// </summary>
        [JsonIgnore]
        public ReferenceCollection? LegacyActions
        {
            // Null when the JSON carried no "Actions" field.
            get => additionalData.ContainsKey("Actions") ? additionalData["Actions"].ToObject<ReferenceCollection>() : null;
            set
            {
                // Assigning null removes the key so "Actions" is not serialized. Any other value
                // replaces it as an array.
                if (value == null)
                    additionalData.Remove("Actions");
                else
                    additionalData["Actions"] = JArray.FromObject(value.ToArray());
            }
        }
    }
}
