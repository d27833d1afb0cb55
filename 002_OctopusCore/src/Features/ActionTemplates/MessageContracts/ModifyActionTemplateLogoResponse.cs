/*
 * Empty response acknowledging ModifyActionTemplateLogoCommand.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class ModifyActionTemplateLogoResponse
    {
    }
}
