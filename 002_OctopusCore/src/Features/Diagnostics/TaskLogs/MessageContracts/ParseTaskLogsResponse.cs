/*
 * Defines the message pair for parsing task logs: the command carries raw file contents keyed by
 * file name, and the response carries the parsed activity log trees.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Diagnostics.TaskLogs.MessageContracts
{
    [MessageContract]
    public class ParseTaskLogsCommand : ICommand<ParseTaskLogsCommand, ParseTaskLogsResponse>
    {
        [Required] public Dictionary<string, byte[]> Files { get; set; } = new();

        /// <summary>
        /// Replaces the empty default dictionary with the caller's own instance; a null argument is
        /// stored as is.
        /// </summary>
        public ParseTaskLogsCommand(Dictionary<string, byte[]> files)
        {
            Files = files;
        }

        protected ParseTaskLogsCommand()
        {
        }
    }

    [MessageContract]
    public class ParseTaskLogsResponse
    {
        /// <summary>
        /// Defaults to an empty array, so an instance built through the protected constructor does
        /// not expose null.
        /// </summary>
        [Required] public ActivityLogTreeNode[] TaskLogs { get; set; } = Array.Empty<ActivityLogTreeNode>();

        public ParseTaskLogsResponse(ActivityLogTreeNode[] taskLogs)
        {
            TaskLogs = taskLogs;
        }

        protected ParseTaskLogsResponse()
        {
        }
    }
}
