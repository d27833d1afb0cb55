/*
 * Records one tenant variable template's evaluated value, with its owner, optional environment,
 * and whether the value came from a default.
 */
using Octopus.Core.Model;
using Octopus.Variables;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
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

        public PropertyValue Value { get; set; }

        /// <summary>
        /// True when no value object is set or its text is null or empty, so a default whose text
        /// is empty also counts as missing.
        /// </summary>
        public bool IsMissing => string.IsNullOrEmpty(Value?.Value);
        public bool IsDefault { get; set; }
    }
}
