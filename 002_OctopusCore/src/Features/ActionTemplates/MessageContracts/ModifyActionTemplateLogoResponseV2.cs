/*
 * Empty response acknowledging ModifyActionTemplateLogoCommandV2.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class ModifyActionTemplateLogoResponseV2
{
}
