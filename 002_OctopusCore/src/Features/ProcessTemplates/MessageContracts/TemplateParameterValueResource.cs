/*
 * Pairs one parameter value with the scope it applies to; both are required and both are set
 * through the primary constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

public class TemplateParameterValueResource(PropertyValueResource value, ScopeSpecification scope)
{
    [Required]
    public PropertyValueResource Value { get; set; } = value;
    [Required]
    public ScopeSpecification Scope { get; set; } = scope;
}
