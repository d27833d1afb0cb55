/*
 * Maps a stored process template to the resource returned to clients. Scalar fields and the
 * optional icon go into the constructor, with the template's git ref converted to its canonical
 * name. Steps, each mapped through the injected step mapper, and parameters are then copied into
 * the resource's collections.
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

public class CreateProcessTemplateResourceFromProcessTemplate : ICreateProcessTemplateResourceFromProcessTemplate
{
    private readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

    public CreateProcessTemplateResourceFromProcessTemplate(
        ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
    {
        this.stepResourceCreator = stepResourceCreator;
    }

    public ProcessTemplateResource Create(ProcessTemplate processTemplate)
    {
        // A null icon stays null rather than becoming an empty IconResource.
        var icon = processTemplate.Icon is null ? null : new IconResource(processTemplate.Icon.Id, processTemplate.Icon.Color);
        // This sequence is lazy, so the step mapper runs for each step only when ReplaceAll
        // enumerates it below.
        var steps = processTemplate.Steps.Select(s => stepResourceCreator.Create(s));
        var parameters = processTemplate.Parameters.Select(p => p.ToProcessTemplateParameterResource()).ToList();

        var resource = new ProcessTemplateResource(processTemplate.Name, processTemplate.Id.GitRef.ToCanonicalName(), processTemplate.Slug, processTemplate.Description, icon);
        resource.Steps.ReplaceAll(steps);
        resource.Parameters.ReplaceAll(parameters);

        return resource;
    }
}
