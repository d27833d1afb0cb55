/*
 * Contracts for the space-scoped version summary request and its response. Also defines
 * ProcessTemplateVersionSummary, which the published summary response uses too. The request needs
 * both a space id and a slug, and the handler uses the space id to check that the template is
 * shared to that space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

[MessageContract]
public class GetProcessTemplateVersionSummaryBffRequest : IRequest<GetProcessTemplateVersionSummaryBffRequest, GetProcessTemplateVersionSummaryBffResponse>
{
    public GetProcessTemplateVersionSummaryBffRequest(SpaceId spaceId, string slug)
    {
        SpaceId = spaceId;
        Slug = slug;
    }

    /// <summary>
    /// Kept for serialisation, which fills SpaceId and Slug through their setters.
    /// </summary>
    protected GetProcessTemplateVersionSummaryBffRequest()
    {
    } // For serialisation
    
    [Required] public SpaceId SpaceId { get; set; }

    [Required] public string Slug { get; set; }
}

[MessageContract]
public class GetProcessTemplateVersionSummaryBffResponse
{
    public GetProcessTemplateVersionSummaryBffResponse(ProcessTemplateVersionSummary summary)
    {
        ProcessTemplateVersionSummary = summary;
    }

    protected GetProcessTemplateVersionSummaryBffResponse()
    {
    } // For serialisation

    [Required] public ProcessTemplateVersionSummary ProcessTemplateVersionSummary { get; set; }
}

/// <summary>
/// Either version string is null when that kind of version does not exist. In the handlers here,
/// IsOnlyPreRelease is true only when LatestStableVersion is null and LatestPreReleaseVersion is
/// not.
/// </summary>
public class ProcessTemplateVersionSummary
{
    public ProcessTemplateVersionSummary(string processTemplateSlug, string latestPreReleaseVersion, string latestStableVersion, bool isOnlyPreRelease)
    {
        ProcessTemplateSlug = processTemplateSlug;
        LatestPreReleaseVersion = latestPreReleaseVersion;
        LatestStableVersion = latestStableVersion;
        IsOnlyPreRelease = isOnlyPreRelease;
    }

    public string ProcessTemplateSlug { get; set; }
    
    public string LatestPreReleaseVersion { get; set; }
    
    public string LatestStableVersion { get; set; }
    
    public bool IsOnlyPreRelease { get; set; }
}
