/*
 * Empty reply to DeleteActionTemplateByIdCommand that carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class DeleteActionTemplateByIdResponse
{
}
