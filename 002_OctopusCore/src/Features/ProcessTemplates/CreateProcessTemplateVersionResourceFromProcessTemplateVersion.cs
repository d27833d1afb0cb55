/*
 * Maps a published process template version to its API resource. Name, slug, icon, steps and
 * parameters come from the wrapped template. Id, Git ref value, commit, version number, publish
 * date and pre-release flag come from the version itself. Steps go through the injected step
 * mapper and parameters through their own conversion.
 */
using System.Linq;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Icons;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.ProcessTemplates;

public interface ICreateProcessTemplateVersionResourceFromProcessTemplateVersion
{
    ProcessTemplateVersionResource Create(ProcessTemplateVersion processTemplateVersion);
}

public class CreateProcessTemplateVersionResourceFromProcessTemplateVersion(
    ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator) : ICreateProcessTemplateVersionResourceFromProcessTemplateVersion
{
    public ProcessTemplateVersionResource Create(ProcessTemplateVersion processTemplateVersion)
    {
        // A template without an icon gives the resource a null icon instead of an empty one.
        var icon = processTemplateVersion.ProcessTemplate.Icon is null ? null : new IconResource(processTemplateVersion.ProcessTemplate.Icon.Id, processTemplateVersion.ProcessTemplate.Icon.Color);
        var steps = processTemplateVersion.ProcessTemplate.Steps.Select(s => stepResourceCreator.Create(s));
        var parameters = processTemplateVersion.ProcessTemplate.Parameters.Select(p => p.ToProcessTemplateParameterResource()).ToList();

        var templateVersionResource = new ProcessTemplateVersionResource(
            processTemplateVersion.Id,
            processTemplateVersion.ProcessTemplate.Name,
            processTemplateVersion.ProcessTemplate.Slug,
            processTemplateVersion.ProcessTemplate.Name,
            processTemplateVersion.GitRef.Value,
            processTemplateVersion.GitCommit,
            processTemplateVersion.Version,
            icon,
            processTemplateVersion.PublishedDate,
            processTemplateVersion.IsPreRelease);

        // Steps and parameters are attached after construction; the step sequence is lazy, so the
        // step mapper runs here as ReplaceAll enumerates it.
        templateVersionResource.Steps.ReplaceAll(steps);
        templateVersionResource.Parameters.ReplaceAll(parameters);
        return templateVersionResource;
    }
}
