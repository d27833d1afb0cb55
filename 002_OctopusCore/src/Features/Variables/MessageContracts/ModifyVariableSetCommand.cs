/*
 * Command to modify a variable set. It carries the set's fields itself by inheriting
 * VariableSetResource and is answered by ModifyVariableSetResponse.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class ModifyVariableSetCommand : VariableSetResource, ICommand<ModifyVariableSetCommand, ModifyVariableSetResponse>
    {
        public ModifyVariableSetCommand() {
        }     
    }
}
