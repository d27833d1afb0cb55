/*
 * Empty reply acknowledging ModifyProjectVariableSetInGitCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class ModifyProjectVariableSetInGitResponse
    {
    }
}
