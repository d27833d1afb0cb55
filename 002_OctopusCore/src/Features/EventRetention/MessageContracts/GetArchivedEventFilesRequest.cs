/*
 * Paginated listing request and its response. Skip and Take are nullable and optional; when they
 * are left null, GetArchivedEventFilesRequestHandler falls back to skip 0 and take 30.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.EventRetention;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.EventRetention.MessageContracts
{
    [MessageContract]
    public class GetArchivedEventFilesRequest : IRequest<GetArchivedEventFilesRequest, GetArchivedEventFilesResponse>,
                                                IOptionalPaginationRequest
    {
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    [MessageContract]
    public class GetArchivedEventFilesResponse
    {
        public GetArchivedEventFilesResponse(ResourceCollection<ArchivedEventFileResource> archivedFiles)
        {
            ArchivedFiles = archivedFiles;
        }

        protected GetArchivedEventFilesResponse()
        {
        }

        /// <summary>
        /// Holds only the current page of resources, which the handler builds together with the
        /// total file count.
        /// </summary>
        [Required]
        public ResourceCollection<ArchivedEventFileResource> ArchivedFiles { get; set; }
    }
}
