/*
 * Carries a template parameter value as a plain string, together with the scope it applies to.
 */
using Octopus.Variables;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Resources
{
    public class ProjectTemplateParameterValueResource
    {
        /// <summary>
        /// Starts with a new empty scope, so Scope is not null after default construction.
        /// </summary>
        public ProjectTemplateParameterValueResource()
        {
            Scope = new ScopeSpecification();
        }

        public ProjectTemplateParameterValueResource(string value, ScopeSpecification scope)
        {
            Value = value;
            Scope = scope;
        }

        public ProjectTemplateParameterValueResource(TemplateParameterValue parameterValue)
        {
            // Takes the inner Value of the parameter's value as the string.
            Value = parameterValue.Value.Value;
            Scope = parameterValue.Scope;
        }

        public string Value { get; set; }
        public ScopeSpecification Scope { get; set; }
    }
}
