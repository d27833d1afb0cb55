/*
 * Maps a published process template version to its client resource. Name, slug, description, icon,
 * steps and parameters come from the version's embedded template. Id, git ref, commit, version
 * string, published date and pre-release flag come from the version record itself. Steps are
 * mapped lazily through the injected step mapper and, like the parameters, are copied into the
 * lists that the resource's constructor creates.
 */
using System.Linq;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.CoreUtilities.Extensions;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;

namespace Octopus.Core.Features.ProcessTemplates.Mapping;

public class CreateProcessTemplateVersionResourceFromProcessTemplateVersion : ICreateProcessTemplateVersionResourceFromProcessTemplateVersion
{
    private readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

    public CreateProcessTemplateVersionResourceFromProcessTemplateVersion(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
    {
        this.stepResourceCreator = stepResourceCreator;
    }

    public ProcessTemplateVersionResource Create(ProcessTemplateVersion processTemplateVersion)
    {
        // A null icon on the embedded template stays null in the resource.
        var icon = processTemplateVersion.ProcessTemplate.Icon is null ? null : new IconResource(processTemplateVersion.ProcessTemplate.Icon.Id, processTemplateVersion.ProcessTemplate.Icon.Color);
        var steps = processTemplateVersion.ProcessTemplate.Steps.Select(s => stepResourceCreator.Create(s));
        var parameters = processTemplateVersion.ProcessTemplate.Parameters.Select(p => p.ToProcessTemplateParameterResource()).ToList();

        // The version's own GitRef.Value is passed here as is, whereas the template mapper
        // converts its ref to a canonical name.
        var resource = new ProcessTemplateVersionResource(
            processTemplateVersion.Id,
            processTemplateVersion.ProcessTemplate.Name,
            processTemplateVersion.ProcessTemplate.Slug,
            processTemplateVersion.ProcessTemplate.Description,
            processTemplateVersion.GitRef.Value,
            processTemplateVersion.GitCommit,
            processTemplateVersion.Version,
            icon,
            processTemplateVersion.PublishedDate,
            processTemplateVersion.IsPreRelease
            );
        resource.Steps.ReplaceAll(steps);
        resource.Parameters.ReplaceAll(parameters);

        return resource;
    }
}
