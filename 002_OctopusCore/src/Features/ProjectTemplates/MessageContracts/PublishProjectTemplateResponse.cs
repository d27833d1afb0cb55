/*
 * Reply to PublishProjectTemplateCommand carrying the published ProjectTemplateVersionResource.
 * This file does not enable nullable annotations.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class PublishProjectTemplateResponse
{
    /// <summary>
    /// Protected parameterless constructor; it leaves ProjectTemplateVersion null until it is
    /// assigned.
    /// </summary>
    protected PublishProjectTemplateResponse()
    {
    }
    
    public PublishProjectTemplateResponse(ProjectTemplateVersionResource projectTemplateVersion)
    {
        ProjectTemplateVersion = projectTemplateVersion;
    }
    
    [Required]
    public ProjectTemplateVersionResource ProjectTemplateVersion { get; set; } = null!;
}
