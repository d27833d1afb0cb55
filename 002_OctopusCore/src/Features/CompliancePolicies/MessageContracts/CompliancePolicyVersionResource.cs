using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

/// <summary>
/// Shape returned for one published version of a policy: publishing, activating or deactivating a
/// version and listing a policy's versions all answer with it. The scope and conditions are the
/// Rego the version was published with; GitRef is the branch it was published from, as a string.
/// </summary>
[MessageContract]
public class CompliancePolicyVersionResource
{
    /// <summary>
    /// Only Description, ViolationReason and Scope may be null.
    /// </summary>
    public CompliancePolicyVersionResource(
        string id,
        string slug,
        string version,
        DateTimeOffset publishedDate,
        string gitRef,
        GitCommit gitCommit,
        string name,
        string? description,
        string? violationReason,
        string violationAction,
        string? scopeRego,
        string conditionsRego,
        bool isActive)
    {
        Id = id;
        Slug = slug;
        Version = version;
        PublishedDate = publishedDate;
        GitRef = gitRef;
        GitCommit = gitCommit;
        Name = name;
        Description = description;
        ViolationReason = violationReason;
        ViolationAction = violationAction;
        ScopeRego = scopeRego;
        ConditionsRego = conditionsRego;
        IsActive = isActive;
    }

    [Required]
    public string Id { get; set; }

    [Required]
    public string Slug { get; set; }

    [Required]
    public string Version { get; set; }

    [Required]
    public DateTimeOffset PublishedDate { get; set; }

    [Required]
    public string GitRef { get; set; }

    [Required]
    public GitCommit GitCommit { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public string? ViolationReason { get; set; }

    [Required]
    public string ViolationAction { get; set; }

    [Optional]
    public string? ScopeRego { get; set; }

    [Required]
    public string ConditionsRego { get; set; }

    [Required]
    public bool IsActive { get; set; }
}
