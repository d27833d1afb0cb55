/*
 * Defines a system-scoped command that publishes a project template, found by slug at a Git
 * reference, under a version string with optional release notes. It is answered with
 * PublishProjectTemplateResponse.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class PublishProjectTemplateCommand : ICommand<PublishProjectTemplateCommand, PublishProjectTemplateResponse>, ISystemScoped
{
    protected PublishProjectTemplateCommand()
    {
    }

    /// <summary>
    /// Release notes are not a constructor argument; set ReleaseNotes afterwards when needed.
    /// </summary>
    public PublishProjectTemplateCommand(ProjectTemplateSlug slug, GitUnknownRef gitRef, string version)
    {
        Slug = slug;
        GitRef = gitRef;
        Version = version;
    }


    [Required]
    public ProjectTemplateSlug Slug { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    /// <summary>
    /// The version is a free-form string that is marked required.
    /// </summary>
    [Required]
    public string Version { get; set; } = null!;

    /// <summary>
    /// Nullable and optional, so publishing works without notes.
    /// </summary>
    [Optional]
    public string? ReleaseNotes { get; set; }
}
