/*
 * The database command inherits every field of RunbookProcessResource, so its request body is the
 * process itself. It adds only the command and space-scope interfaces.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookProcessInDatabaseCommand : RunbookProcessResource, ICommand<ModifyRunbookProcessInDatabaseCommand, ModifyRunbookProcessInDatabaseResponse>, ISpaceScoped 
    {
        /// <summary>
        /// This constructor is public so binders can create the command and fill the inherited
        /// setters.
        /// </summary>
        public ModifyRunbookProcessInDatabaseCommand() { } // For auto binding
    }

    [MessageContract]
    public class ModifyRunbookProcessInDatabaseResponse 
    {
        /// <summary>
        /// The response has no parameterless constructor, so it is always built with the resulting
        /// resource.
        /// </summary>
        public ModifyRunbookProcessInDatabaseResponse(RunbookProcessResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookProcessResource Resource { get; set; }
    }
}
