/*
 * Reads entries from a step package zip. Entry keys are matched case-insensitively, and when
 * several keys match, the first one wins. TryGetEntryStream copies the entry into a MemoryStream
 * rewound to the start, so the result stays usable after the archive is disposed. TryGetAsString
 * builds on it, reading that stream to the end as text and passing a lookup failure through
 * unchanged.
 */
using Newtonsoft.Json;
using Octopus.Data;
using SharpCompress.Archives.Zip;
using SharpCompress.Compressors.Deflate;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageContentsReader
    {
        bool ContainsEntry(byte[] contents, string key);
        Task<IResult<string>> TryGetAsString(Stream packageContentsStream, string key, CancellationToken cancellationToken);
        Task<IResult<Stream>> TryGetEntryStream(Stream packageContentsStream, string key, CancellationToken cancellationToken);
    }
    
    public class StepPackageContentsReader : IStepPackageContentsReader
    {
        public bool ContainsEntry(byte[] contents, string key)
        {
            using var packageContentsStream = new MemoryStream(contents);
            using var zip = (ZipArchive)ZipArchive.OpenArchive(packageContentsStream);
            // Entries with a null key never match.
            return zip.Entries.Any(x => x.Key != null && x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        }

        public async Task<IResult<string>> TryGetAsString(Stream packageContentsStream, string key, CancellationToken cancellationToken)
        {
            var entryResult = await TryGetEntryStream(packageContentsStream, key, cancellationToken);
            if (entryResult is ISuccessResult<Stream> result)
            {
                using var reader = new StreamReader(result.Value);
                return Result<string>.Success(await reader.ReadToEndAsync(cancellationToken));
            }

            var failedResult = entryResult as IFailureResult;
            // TryGetEntryStream only returns success or failure results, so the cast is non-null
            // on this path.
            return Result<string>.Failed(failedResult!.ErrorString);
        }

        public async Task<IResult<Stream>> TryGetEntryStream(Stream packageContentsStream, string key, CancellationToken cancellationToken)
        {
            using var zip = (ZipArchive)ZipArchive.OpenArchive(packageContentsStream);
            if (!zip.Entries.Any(x => x.Key != null && x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                return Result<Stream>.Failed("Could not find step package entry with key " + key);
            
            // If several entries differ only by case, the first one in archive order is returned.
            return (await StreamEntry(zip.Entries.First(x => x.Key != null && x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)), cancellationToken));
        }

        async Task<IResult<Stream>> StreamEntry(ZipArchiveEntry entry, CancellationToken cancellationToken)
        {
            await using var rawStream = await entry.OpenEntryStreamAsync(cancellationToken);
            // The entry is copied into memory because the archive and raw entry stream are
            // disposed when these methods return.
            var stream = new MemoryStream();
            await rawStream.CopyToAsync(stream, cancellationToken);
            // Rewinding lets callers, such as the StreamReader above, read from the start.
            stream.Seek(0, SeekOrigin.Begin);

            return Result<Stream>.Success(stream);
        }
    }
}
