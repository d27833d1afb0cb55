/*
 * Records one template of a library variable set for a tenant's common variables, together with a
 * value and an environment scope. The set name and template details are not constructor arguments,
 * so they start empty or null and are filled in after construction if at all.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class MissingTenantCommonVariable
    {
        public MissingTenantCommonVariable(LibraryVariableSetId libraryVariableSetId,
            string templateId,
            PropertyValueResource value,
            CommonVariableScope scope)
        {
            LibraryVariableSetId = libraryVariableSetId;
            // The set name starts as an empty string rather than null, and stays that way unless
            // assigned later.
            LibraryVariableSetName = string.Empty;
            TemplateId = templateId;
            Value = value;
            Scope = scope;
        }

        [Required]
        public LibraryVariableSetId LibraryVariableSetId { get; set; }

        [Optional]
        public string LibraryVariableSetName { get; set; }

        [Required]
        public string TemplateId { get; set; } = null!;

        [Optional]
        public ActionTemplateParameterResource? Template { get; set; }

        [Optional]
        public PropertyValueResource? Value { get; set; }

        [Required]
        public CommonVariableScope Scope { get; set; }
    }
}
