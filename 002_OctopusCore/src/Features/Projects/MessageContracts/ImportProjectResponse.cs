/*
 * Returns the id of the server task created for a project import, so the caller can follow the
 * import through that task.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ImportProjectResponse
    {
        /// <summary>
        /// Constructor for deserialization. TaskId is null until it is set.
        /// </summary>
        protected ImportProjectResponse() { }

        public ImportProjectResponse(ServerTaskId taskId)
        {
            TaskId = taskId;
        }

        [Required] public ServerTaskId TaskId { get; set; } = null!;
    }
}
