/*
 * Asks which projects are affected by changes to common template sets. It is identified by space
 * and project ids plus an array of ChangedCommonTemplateSet entries.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetProjectsAffectedByChangeBffRequest : IRequest<GetProjectsAffectedByChangeBffRequest, GetProjectsAffectedByChangeBffResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// Stored as given; an empty array or duplicate entries are not rejected here.
    /// </summary>
    [Required]
    public ChangedCommonTemplateSet[] ChangedSets { get; set; }

    public GetProjectsAffectedByChangeBffRequest(SpaceId spaceId, ProjectId projectId, ChangedCommonTemplateSet[] changedSets)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ChangedSets = changedSets;
    }
}

/// <summary>
/// Positional record pairing a library variable set id with a tenant id, so two entries with the
/// same ids compare equal.
/// </summary>
public record ChangedCommonTemplateSet(LibraryVariableSetId SetId, TenantId TenantId);
