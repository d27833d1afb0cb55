/*
 * Abstract base for a named, typed parameter value. Derived types inherit the required Name and
 * may override the get-only, virtual Type, which only the two-argument constructor sets.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Projects.MessageContracts;

public abstract class BaseProcessTemplateUsageParameterValueResource
{
    protected BaseProcessTemplateUsageParameterValueResource() { }
    protected BaseProcessTemplateUsageParameterValueResource(string name, ProcessTemplateUsageParameterValueType type)
    {
        Name = name;
        Type = type;
    } 
    
    [Required]
    public string Name { get; set; } = null!;
    
    [Required]
    public virtual ProcessTemplateUsageParameterValueType Type { get; } = default!;
}
