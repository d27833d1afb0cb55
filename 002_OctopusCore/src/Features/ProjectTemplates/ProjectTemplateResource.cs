/*
 * Describes a project template for output: its name, git reference, slug, description and icon.
 */
using Octopus.Core.Model.ProjectTemplates;
using CalvaDor.MessageContracts.Features.Icons;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplateResource
{
    public ProjectTemplateResource(string name, string gitRef, ProjectTemplateSlug slug,
        string description, IconResource icon)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
    }
    
    /// <summary>
    /// Not stored: it is rebuilt from GitRef and Slug on every read, so changing either property
    /// changes Id, and GitRef must convert through ToGitRef.
    /// </summary>
    public string Id => new ProjectTemplateIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; }
    public string GitRef { get; set; }
    public ProjectTemplateSlug Slug { get; set; }
    public string Description { get; set; }
    public IconResource Icon { get; set; }
}
