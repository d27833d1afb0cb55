/*
 * Mutable message-contract resource that pairs a string value with the ScopeSpecification it
 * applies to; the constructor sets both, and either can be reassigned later.
 */
using Octopus.Variables;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    public class ProcessTemplateParameterValueResource
    {
        public ProcessTemplateParameterValueResource(string value, ScopeSpecification scope)
        {
            Value = value;
            Scope = scope;
        }

        public string Value { get; set; }

        public ScopeSpecification Scope { get; set; }
    }
}
