/*
 * Result item for one project variable of a tenant. It keeps the typed ProjectId, the template ID,
 * the value and a ProjectVariableScope, plus an optional template and project name that are set
 * after construction. The short constructor chains to the JsonConstructor one with a null id.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class TenantProjectVariableV2
    {
        public TenantProjectVariableV2(ProjectId projectId,
            string templateId,
            PropertyValueResource value,
            ProjectVariableScope scope)
            : this(null, projectId, templateId, value, scope)
        {
        }

        /// <summary>
        /// Starts as an empty string rather than null, since no constructor takes it.
        /// </summary>
        [Optional]
        public string ProjectName { get; set; } = string.Empty;

        [JsonConstructor]
        public TenantProjectVariableV2(string? id,
                                    ProjectId projectId,
                                    string templateId,
                                    PropertyValueResource value,
                                    ProjectVariableScope scope)
        {
            // id may be null, as it always is from the short constructor. The ! only silences the
            // nullable warning, so Id then holds null.
            Id = id!;
            ProjectId = projectId;
            TemplateId = templateId;
            Value = value;
            Scope = scope;
        }

        [Required]
        public string Id { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        [Required]
        public string TemplateId { get; set; } = null!;

        [Optional]
        public ActionTemplateParameterResource? Template { get; set; }

        [Required]
        public PropertyValueResource Value { get; set; } = null!;

        [Required]
        public ProjectVariableScope Scope { get; set; }
    }
}
