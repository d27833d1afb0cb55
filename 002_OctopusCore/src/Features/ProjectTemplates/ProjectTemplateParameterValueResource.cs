/*
 * Holds one template parameter value together with the scope it applies to; both stay settable
 * after construction.
 */
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplateParameterValueResource 
{
    public ProjectTemplateParameterValueResource(string value, ScopeSpecification scope)
    {
        Value = value;
        Scope = scope;
    }
    
    public string Value { get; set; }
    
    public ScopeSpecification Scope { get; set; }
}
