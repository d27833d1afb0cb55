/*
 * Records one project template for a tenant's project variables, together with a value and an
 * environment scope. The project name and template details are not constructor arguments, so they
 * start empty or null and are only filled in by later assignment.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class MissingTenantProjectVariable
    {
        public MissingTenantProjectVariable(ProjectId projectId,
            string templateId,
            PropertyValueResource value,
            ProjectVariableScope scope)
        {
            ProjectId = projectId;
            // ProjectName starts as an empty string, not null, and keeps that value unless
            // assigned after construction.
            ProjectName = string.Empty;
            TemplateId = templateId;
            Value = value;
            Scope = scope;
        }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Optional]
        public string ProjectName { get; set; }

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
