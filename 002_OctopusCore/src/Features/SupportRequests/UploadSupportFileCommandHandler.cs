/*
 * Stores an uploaded support file. Empty or unnamed files are rejected, and the content is copied
 * into a newly created blob. Metadata holding the blob id, filename, length, a fixed content type
 * and a UTC timestamp from the injected time provider is then serialised to JSON. That JSON is
 * parsed into SupportFileMetadata for the response.
 */
using Newtonsoft.Json;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Features.SupportRequests
{
    public class UploadSupportFileCommandHandler : IHandleCommand<UploadSupportFileCommand, UploadSupportFileResponse>
    {
        readonly IBlobRepository blobRepository;
        readonly TimeProvider timeProvider;

        public UploadSupportFileCommandHandler(IBlobRepository blobRepository, TimeProvider timeProvider)
        {
            this.blobRepository = blobRepository;
            this.timeProvider = timeProvider;
        }

        public async Task<UploadSupportFileResponse> Handle(UploadSupportFileCommand command, CancellationToken cancellationToken)
        {
            // Both checks run before the blob is created, so a rejected upload creates no blob. A
            // whitespace-only filename counts as missing.
            if (command.File.Length == 0)
                throw new DomainException("The uploaded file had length equal to 0. Please upload a non-empty file.");
            if (string.IsNullOrWhiteSpace(command.File.Filename))
                throw new DomainException("The uploaded file must have a filename.");

            var (destinationStream, blobId) = await blobRepository.Create(cancellationToken);

            // The destination stream is disposed when the copy finishes, before the metadata is
            // built.
            await using (destinationStream)
            {
                await using var fileStream = command.File.OpenStream();
                await fileStream.CopyToAsync(destinationStream, cancellationToken);
            }

            // The property names Value, Filename, Length, ContentType and Timestamp become the
            // JSON keys of the string passed to SupportFileMetadata.Parse, so renaming them
            // changes that input.
            var data = new
            {
                blobId.Value,
                command.File.Filename,
                command.File.Length,
                ContentType = "application/octet-stream",
                Timestamp = timeProvider.GetUtcNow()
            };

            var metadataString = JsonConvert.SerializeObject(data);

            return new UploadSupportFileResponse(SupportFileMetadata.Parse(metadataString));
        }
    }
}
