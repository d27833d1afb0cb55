/*
 * Inherits every field of RunbookProcessV2Resource and adds only the command and space-scope
 * interfaces. It is marked Experimental and pairs with ModifyRunbookProcessInDatabaseResponseV2.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [Experimental]
    [MessageContract]
    public class ModifyRunbookProcessInDatabaseCommandV2 : RunbookProcessV2Resource, ICommand<ModifyRunbookProcessInDatabaseCommandV2, ModifyRunbookProcessInDatabaseResponseV2>,
                                                           ISpaceScoped
    {
        public ModifyRunbookProcessInDatabaseCommandV2() { } // For auto binding
    }
}
