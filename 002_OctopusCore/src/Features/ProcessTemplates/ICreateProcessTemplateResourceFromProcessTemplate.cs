/*
 * Maps a process template model to its BFF resource form.
 */
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Features.ProcessTemplates;

public interface ICreateProcessTemplateResourceFromProcessTemplate
{
    ProcessTemplateResource Create(ProcessTemplate source);
}
