/*
 * Defines a delete command carrying one required file name and a response that returns a file
 * name. Each type pairs a one-argument constructor with a protected parameterless one and public
 * setters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.EventRetention.MessageContracts
{
    [MessageContract]
    public class DeleteArchivedEventFileCommand : ICommand<DeleteArchivedEventFileCommand, DeleteArchivedEventFileResponse>
    {
        public DeleteArchivedEventFileCommand(string fileName)
        {
            FileName = fileName;
        }

        protected DeleteArchivedEventFileCommand()
        {
        }

        [Required]
        public string FileName { get; set; }
    }

    [MessageContract]
    public class DeleteArchivedEventFileResponse 
    {
        public DeleteArchivedEventFileResponse(string fileName)
        {
            FileName = fileName;
        }

        protected DeleteArchivedEventFileResponse()
        {
        }

        /// <summary>
        /// Marked Required like the command's FileName, so the response must name a file as well.
        /// </summary>
        [Required]
        public string FileName { get; set; }
    }
}
