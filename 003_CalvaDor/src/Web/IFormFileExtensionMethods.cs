/*
 * Reads an uploaded form file fully into memory and returns its bytes with the content type
 * detected from those bytes. Any upload whose format ImageFormatDetection cannot recognise is
 * rejected with a DomainException.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Util;
using CalvaDor.Web.Api.Actions;

namespace CalvaDor.Web
{
    public static class IFormFileExtensionMethods
    {
        public static async Task<(byte[], string)> GetBytesAndImageFormat(this IFormFile formFile, CancellationToken cancellationToken)
        {
            await using (var fileStream = formFile.OpenReadStream())
            await using (var ms = new MemoryStream())
            {
                await fileStream.CopyToAsync(ms, cancellationToken);
                // Rewinds after the copy so detection starts at the first byte instead of at the
                // end of the buffer.
                ms.Position = 0;
                var imageFormat = ImageFormatDetection.GetContentType(ms);
                if (imageFormat == null)
                {
                    throw new DomainException($"Invalid image provided.");
                }

                return (ms.ToArray(), imageFormat);
            }
        }
    }
}
