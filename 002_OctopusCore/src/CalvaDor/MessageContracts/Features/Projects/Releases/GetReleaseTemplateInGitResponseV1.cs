/*
 * Wraps one ReleaseTemplateResource as the reply to GetReleaseTemplateInGitRequestV1.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Wraps the release template.
/// </summary>
[MessageContract]
public class GetReleaseTemplateInGitResponseV1
{
    protected GetReleaseTemplateInGitResponseV1()
    {
    }

    public GetReleaseTemplateInGitResponseV1(ReleaseTemplateResource releaseTemplate)
    {
        ReleaseTemplate = releaseTemplate;
    }

    /// <summary>
    /// Null until assigned when the protected constructor is used.
    /// </summary>
    [Required]
    public ReleaseTemplateResource ReleaseTemplate { get; set; } = null!;
}
