/*
 * Maps a stored process template to its API resource. The icon is copied only when the template
 * has one, and each step goes through the injected step mapper. Each parameter goes through its
 * own conversion, and the Git ref is written in canonical form.
 */
using System.Linq;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Icons;
using Octopus.CoreUtilities.Extensions;
using Octopus.Git;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates;

public interface ICreateProcessTemplateResourceFromProcessTemplate
{
    ProcessTemplateResource Create(ProcessTemplate processTemplate);
}

public class CreateProcessTemplateResourceFromProcessTemplate(
    ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator) : ICreateProcessTemplateResourceFromProcessTemplate
{
    public ProcessTemplateResource Create(ProcessTemplate processTemplate)
    {
        var icon = processTemplate.Icon is null ? null : new IconResource(processTemplate.Icon.Id, processTemplate.Icon.Color);
        var steps = processTemplate.Steps.Select(s => stepResourceCreator.Create(s));
        var parameters = processTemplate.Parameters.Select(p => p.ToProcessTemplateParameterResource()).ToList();

        var templateResource = new ProcessTemplateResource(
            processTemplate.Name,
            processTemplate.Id.GitRef.ToCanonicalName(),
            processTemplate.Slug,
            processTemplate.Description,
            icon);

        // Steps stays a lazy Select rather than a list, so the step mapper runs only when
        // ReplaceAll enumerates it; parameters are already materialised.
        templateResource.Steps.ReplaceAll(steps);
        templateResource.Parameters.ReplaceAll(parameters);
        return templateResource;
    }
}
