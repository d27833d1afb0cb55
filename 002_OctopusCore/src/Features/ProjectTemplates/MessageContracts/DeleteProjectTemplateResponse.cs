/*
 * Empty reply marking a finished template deletion; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class DeleteProjectTemplateResponse
{
    public DeleteProjectTemplateResponse()
    {
    }
}
