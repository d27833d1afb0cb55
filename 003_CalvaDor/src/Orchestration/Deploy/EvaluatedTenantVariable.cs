/*
 * Holds one evaluated tenant variable with its tenant, owner, environment and template, and flags
 * whether it belongs to a project or is a default.
 */
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public class EvaluatedTenantVariable
    {
        public EvaluatedTenantVariable(bool isProject)
        {
            IsProject = isProject;
        }

        public string TenantId { get; set; }

        public ActionTemplateParameter MissingVariableTemplate { get; set; }

        public string OwnerId { get; set; }

        public bool IsProject { get; }

        public string EnvironmentId { get; set; }

        public Core.Model.PropertyValue Value { get; set; }

        /// <summary>
        /// Missing when Value or its text is null or empty.
        /// </summary>
        public bool IsMissing => string.IsNullOrEmpty(Value?.Value);

        public bool IsDefault { get; set; }
    }
}
