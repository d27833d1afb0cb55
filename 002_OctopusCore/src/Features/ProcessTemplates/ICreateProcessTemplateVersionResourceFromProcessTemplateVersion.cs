/*
 * Maps one process template version model to its BFF version resource.
 */
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Features.ProcessTemplates;

public interface ICreateProcessTemplateVersionResourceFromProcessTemplateVersion
{
    ProcessTemplateVersionResource Create(ProcessTemplateVersion processTemplateVersion);
}
