/*
 * Message contract for a project trigger: a named, space-scoped resource holding a filter, an
 * action and a flag that disables it.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources.Triggers;
using ValidationType = System.ComponentModel.DataAnnotations.ValidationResult;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class ProjectTriggerResource : Resource, INamedResource, IHaveSpaceResource
    {
        public string? Name { get; set; }
        public string? ProjectId { get; set; }
        public bool IsDisabled { get; set; }
        public TriggerFilterResource? Filter { get; set; }
        public TriggerActionResource? Action { get; set; }
        public SpaceId? SpaceId { get; set; }

        /// <summary>
        /// Order 20 makes Json.NET write Description after the members that have no explicit order
        /// or a lower one.
        /// </summary>
        [JsonProperty(Order = 20)]
        public string? Description { get; set; }
    }
}
