/*
 * Declares a synchronous mapping from a ProcessTemplate model to the ProcessTemplateResource shape
 * used in message contracts.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ProcessTemplates.Mapping;

public interface ICreateProcessTemplateResourceFromProcessTemplate
{
    ProcessTemplateResource Create(ProcessTemplate source);
}
