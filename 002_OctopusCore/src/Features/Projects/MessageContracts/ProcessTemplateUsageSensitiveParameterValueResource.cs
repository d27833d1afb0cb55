/*
 * Represents a process template parameter value whose content is sensitive. The content is held as
 * a property value resource rather than a string, and Type is always Sensitive.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    public class ProcessTemplateUsageSensitiveParameterValueResource : BaseProcessTemplateUsageParameterValueResource
    {
        /// <summary>
        /// Constructor for deserialization. Value stays null until set.
        /// </summary>
        protected ProcessTemplateUsageSensitiveParameterValueResource()
        {
        }
        
        public ProcessTemplateUsageSensitiveParameterValueResource(string name,
                                                                   PropertyValueResource value)
            : base(name, ProcessTemplateUsageParameterValueType.Sensitive)
        {
            Value = value;
        }
        
        [Required]
        public override ProcessTemplateUsageParameterValueType Type => ProcessTemplateUsageParameterValueType.Sensitive;

        /// <summary>
        /// The model conversion calls ToModel on this value, so a null Value throws there.
        /// </summary>
        [Required]
        public PropertyValueResource Value { get; set; } = null!;
    }
}
