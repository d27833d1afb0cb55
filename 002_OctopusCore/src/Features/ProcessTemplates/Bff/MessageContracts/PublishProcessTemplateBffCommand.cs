/*
 * Command that publishes the process template at a slug and git reference as a given version,
 * marked as pre-release or not. It is answered with a PublishProcessTemplateBffResponse carrying
 * the version resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class PublishProcessTemplateBffCommand : ICommand<PublishProcessTemplateBffCommand, PublishProcessTemplateBffResponse>
{
    /// <summary>
    /// Private, so callers outside the class must supply all four values.
    /// </summary>
    private PublishProcessTemplateBffCommand()
    {
    }

    public PublishProcessTemplateBffCommand(string slug, GitUnknownRef gitRef, string version, bool isPreRelease)
    {
        Slug = slug;
        GitRef = gitRef;
        Version = version;
        IsPreRelease = isPreRelease;
    }

    [Required]
    public string Slug { get; set; }
    [Required]
    public GitUnknownRef GitRef { get; set; }
    [Required]
    public string Version { get; set; }
    [Required]
    public bool IsPreRelease { get; set; }
}
