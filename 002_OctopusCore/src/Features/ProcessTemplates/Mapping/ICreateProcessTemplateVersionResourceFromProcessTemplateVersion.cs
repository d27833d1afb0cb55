/*
 * Declares a synchronous mapping from one ProcessTemplateVersion to its
 * ProcessTemplateVersionResource form, with no cancellation token.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Features.ProcessTemplates.Mapping;

public interface ICreateProcessTemplateVersionResourceFromProcessTemplateVersion
{
    ProcessTemplateVersionResource Create(ProcessTemplateVersion processTemplateVersion);
}
