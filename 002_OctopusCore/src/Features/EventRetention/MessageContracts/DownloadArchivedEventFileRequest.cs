/*
 * Request and response for downloading an archived event file. The request carries the bare file
 * name. The response carries the full path that DownloadArchivedEventFileRequestHandler found in
 * the export directory, not the file content.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.EventRetention.MessageContracts
{
    [MessageContract]
    public class DownloadArchivedEventFileRequest : IRequest<DownloadArchivedEventFileRequest, DownloadArchivedEventFileResponse>
    {
        public DownloadArchivedEventFileRequest(string fileName)
        {
            FileName = fileName;
        }

        protected DownloadArchivedEventFileRequest()
        {
        }

        [Required]
        public string FileName { get; set; }
    }

    [MessageContract]
    public class DownloadArchivedEventFileResponse
    {
        public DownloadArchivedEventFileResponse(string filePath)
        {
            FilePath = filePath;
        }

        protected DownloadArchivedEventFileResponse()
        {
        }

        [Required]
        public string FilePath { get; set; }
    }
}
