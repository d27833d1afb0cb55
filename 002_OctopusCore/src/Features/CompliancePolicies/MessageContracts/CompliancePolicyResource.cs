/*
 * Carries one compliance policy back to callers: its name, slug, git ref, optional description and
 * violation reason, the scope and conditions Rego sources, and the violation action. The
 * constructor assigns every property. The same type is the result of the create, modify and
 * get-by-slug messages, and it fills the list response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

[MessageContract]
public class CompliancePolicyResource
{
    public CompliancePolicyResource(
        string name,
        string gitRef,
        string slug,
        string? description,
        string scopeRego,
        string conditionsRego,
        string? violationReason,
        string violationAction)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        ScopeRego = scopeRego;
        ConditionsRego = conditionsRego;
        ViolationReason = violationReason;
        ViolationAction = violationAction;
    }

    [Required]
    public string Name { get; set; }

    [Required]
    public string GitRef { get; set; }

    [Required]
    public string Slug { get; set; }

    /// <summary>
    /// Description and ViolationReason may be null, and the constructor passes null through
    /// unchanged.
    /// </summary>
    [Optional]
    public string? Description { get; set; }

    [Required]
    public string ScopeRego { get; set; }

    [Required]
    public string ConditionsRego { get; set; }

    [Optional]
    public string? ViolationReason { get; set; }

    /// <summary>
    /// ViolationAction is a plain string, and this type enforces no set of allowed values.
    /// </summary>
    [Required]
    public string ViolationAction { get; set; }
}
