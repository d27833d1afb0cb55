/*
 * Maps a stored ProjectTemplate to its API resource, copying name, slug, description and icon, and
 * exposing the template's Git ref through its canonical name instead of its raw value.
 */
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates;

public class CreateProjectTemplateResourceFromProjectTemplate : ICreateProjectTemplateResourceFromProjectTemplate
{
    readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

    public CreateProjectTemplateResourceFromProjectTemplate(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
    {
        this.stepResourceCreator = stepResourceCreator;
    }

    public ProjectTemplateResource Create(ProjectTemplate projectTemplate)
    {
        // An absent icon stays null in the resource instead of becoming an empty icon.
        var icon = projectTemplate.Icon is null ? null : new IconResource(projectTemplate.Icon.Id, projectTemplate.Icon.Color);
        return new ProjectTemplateResource(projectTemplate.Name, projectTemplate.Id.GitRef.ToCanonicalName(), projectTemplate.Slug.ToProjectTemplateSlug(),
            projectTemplate.Description, icon);
    }
}
