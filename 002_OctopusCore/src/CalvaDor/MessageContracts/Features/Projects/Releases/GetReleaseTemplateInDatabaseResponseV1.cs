/*
 * Wraps one ReleaseTemplateResource as a reply message, in the same shape as
 * GetReleaseTemplateInGitResponseV1.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Wraps the release template.
/// </summary>
[MessageContract]
public class GetReleaseTemplateInDatabaseResponseV1
{
    protected GetReleaseTemplateInDatabaseResponseV1()
    {
    }

    public GetReleaseTemplateInDatabaseResponseV1(ReleaseTemplateResource releaseTemplate)
    {
        ReleaseTemplate = releaseTemplate;
    }

    /// <summary>
    /// Null until assigned when the protected constructor is used.
    /// </summary>
    [Required]
    public ReleaseTemplateResource ReleaseTemplate { get; set; } = null!;
}
