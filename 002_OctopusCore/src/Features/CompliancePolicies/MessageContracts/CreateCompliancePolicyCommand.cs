/*
 * Asks for a new compliance policy to be created on a git ref and returns the stored policy as a
 * CompliancePolicyResource. The public constructor takes only the required fields, so Description,
 * ViolationReason and ChangeDescription must be set afterwards through their setters. The
 * protected parameterless constructor lets a serializer build the object and then fill the
 * properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

[MessageContract]
public class CreateCompliancePolicyCommand : ICommand<CreateCompliancePolicyCommand, CompliancePolicyResource>, ISystemScoped
{
    protected CreateCompliancePolicyCommand()
    {
    }

    public CreateCompliancePolicyCommand(
        string slug,
        GitUnknownRef gitRef,
        string name,
        string scopeRego,
        string conditionsRego,
        string violationAction)
    {
        Slug = slug;
        GitRef = gitRef;
        Name = name;
        ScopeRego = scopeRego;
        ConditionsRego = conditionsRego;
        ViolationAction = violationAction;
    }

    [Required]
    public string Slug { get; set; }

    /// <summary>
    /// This is a GitUnknownRef here, while the returned resource reports its ref as a plain string.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Required]
    public string ScopeRego { get; set; }

    [Required]
    public string ConditionsRego { get; set; }

    [Optional]
    public string? ViolationReason { get; set; }

    [Required]
    public string ViolationAction { get; set; }

    /// <summary>
    /// ChangeDescription has no counterpart in CompliancePolicyResource, so it travels with the
    /// command only.
    /// </summary>
    [Optional]
    public string? ChangeDescription { get; set; }
}
