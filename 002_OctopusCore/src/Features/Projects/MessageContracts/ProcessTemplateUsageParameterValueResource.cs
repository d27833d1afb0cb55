/*
 * Holds a parameter value given as plain text, tagged with a Type so one class can carry more than
 * one kind of value.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CalvaDor.MessageContracts;
using NJsonSchema.Annotations;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    public class ProcessTemplateUsageParameterValueResource : BaseProcessTemplateUsageParameterValueResource
    {
        /// <summary>
        /// Sets only Value, so Type keeps its default of null.
        /// </summary>
        protected ProcessTemplateUsageParameterValueResource(string value) => Value = value;
        
        public ProcessTemplateUsageParameterValueResource(string name,
                                                          ProcessTemplateUsageParameterValueType type,
                                                          string value)
            : base(name, type)
        {
            // Type is stored here as well as passed to the base, because this class overrides Type
            // with its own get-only backing field.
            Type = type;
            Value = value;
        }

        [Required]
        public override ProcessTemplateUsageParameterValueType Type { get; }

        [Required]
        public string Value { get; set; }
    }
}
