/*
 * A resource message whose only added field is optional template text.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CloudTemplates.MessageContracts
{
    [MessageContract]
    public class CloudTemplateResource : Resource
    {
        public string? Template { get; set; }
    }
}
