/*
 * Input item for one project variable value. The project is kept only as its string form in
 * OwnerId, alongside the template ID, the value and a ProjectVariableScope. The short constructor
 * passes a null Id to the full one, and Json.NET deserializes through the one marked
 * JsonConstructor.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class TenantProjectVariablePayload : ITenantVariablePayload
    {
        public TenantProjectVariablePayload(ProjectId projectId,
                                        string templateId,
                                        PropertyValueResource value,
                                        ProjectVariableScope scope)
            : this(null, projectId, templateId, value, scope)
        {
        }

        [JsonConstructor]
        public TenantProjectVariablePayload(string? id,
            ProjectId projectId,
            string templateId,
            PropertyValueResource value,
            ProjectVariableScope scope)
        {
            Id = id;
            // Only the ToString() text of the project ID is kept. This matches how
            // TenantCommonVariablePayload fills the same field from a library variable set ID.
            OwnerId = projectId.ToString();
            TemplateId = templateId;
            Value = value;
            Scope = scope;
        }

        [Optional]
        public string? Id { get; set; }

        [Required]
        public string OwnerId { get; set; }

        [Required]
        public string TemplateId { get; set; } = null!;

        [Required]
        public PropertyValueResource Value { get; set; } = null!;

        /// <summary>
        /// Typed as the interface, so after construction it can hold either scope class, although
        /// both constructors take a ProjectVariableScope.
        /// </summary>
        [Required]
        public ITenantVariableScope Scope { get; set; } = null!;
    }
}
