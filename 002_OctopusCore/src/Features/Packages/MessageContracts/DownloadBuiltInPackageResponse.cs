/*
 * Download result that carries the package content as a Stream, together with its file name and
 * its size as a long.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class DownloadBuiltInPackageResponse
    {
        protected DownloadBuiltInPackageResponse() { }

        /// <summary>
        /// Keeps the stream reference exactly as passed. Nothing in this type reads, rewinds or
        /// disposes it, so its position and lifetime belong to whoever creates and consumes the
        /// response.
        /// </summary>
        public DownloadBuiltInPackageResponse(Stream packageStream, string fileName, long packageSize)
        {
            this.PackageStream = packageStream;
            this.FileName = fileName;
            this.PackageSize = packageSize;
        }

        [Required]
        public Stream PackageStream { get; set; } = null!;

        [Required]
        public string FileName { get; set; } = null!;

        [Required]
        public long PackageSize { get; set; }
    }
}
