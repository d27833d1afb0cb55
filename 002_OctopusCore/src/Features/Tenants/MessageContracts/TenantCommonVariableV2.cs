/*
 * Result item for one common variable of a tenant. It keeps the typed LibraryVariableSetId, the
 * template ID, the value and a CommonVariableScope, plus an optional template and set name that
 * are set after construction. The short constructor chains to the JsonConstructor one with a null
 * id.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class TenantCommonVariableV2
    {
        public TenantCommonVariableV2(LibraryVariableSetId libraryVariableSetId,
            string templateId,
            PropertyValueResource value,
            CommonVariableScope scope)
            : this(null, libraryVariableSetId, templateId, value, scope)
        {
        }

        /// <summary>
        /// Starts as an empty string rather than null, since no constructor takes it.
        /// </summary>
        [Optional]
        public string LibraryVariableSetName { get; set; } = string.Empty;

        [JsonConstructor]
        public TenantCommonVariableV2(string? id,
                                    LibraryVariableSetId libraryVariableSetId,
                                    string templateId,
                                    PropertyValueResource value,
                                    CommonVariableScope scope)
        {
            // id may be null, as it always is from the short constructor. The ! only silences the
            // nullable warning, so Id then holds null.
            Id = id!;
            LibraryVariableSetId = libraryVariableSetId;
            TemplateId = templateId;
            Value = value;
            Scope = scope;
        }

        [Required]
        public string Id { get; set; } = null!;

        [Required]
        public LibraryVariableSetId LibraryVariableSetId { get; set; }

        [Required]
        public string TemplateId { get; set; } = null!;

        [Optional]
        public ActionTemplateParameterResource? Template { get; set; }

        [Required]
        public PropertyValueResource Value { get; set; } = null!;

        [Required]
        public CommonVariableScope Scope { get; set; }
    }
}
