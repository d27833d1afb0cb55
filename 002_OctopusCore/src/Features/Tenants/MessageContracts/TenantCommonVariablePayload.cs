/*
 * Input item for one common variable value. The library variable set is kept only as its string
 * form in OwnerId, alongside the template ID, the value and a CommonVariableScope. The short
 * constructor passes a null Id to the full one, and Json.NET deserializes through the one marked
 * JsonConstructor.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class TenantCommonVariablePayload : ITenantVariablePayload
    {
        public TenantCommonVariablePayload(LibraryVariableSetId libraryVariableSetId,
                                        string templateId,
                                        PropertyValueResource value,
                                        CommonVariableScope scope)
            : this(null, libraryVariableSetId, templateId, value, scope)
        {
        }

        [JsonConstructor]
        public TenantCommonVariablePayload(string? id,
            LibraryVariableSetId libraryVariableSetId,
            string templateId,
            PropertyValueResource value,
            CommonVariableScope scope)
        {
            Id = id;
            // Only the ToString() text of the typed ID is kept. This is the same OwnerId field
            // that TenantProjectVariablePayload fills from a project ID.
            OwnerId = libraryVariableSetId.ToString();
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
        /// both constructors take a CommonVariableScope.
        /// </summary>
        [Required]
        public ITenantVariableScope Scope { get; set; } = null!;
    }
}
