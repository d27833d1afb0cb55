/*
 * Reads named entries from step package contents. It offers a synchronous presence check on a byte
 * array and async, IResult-wrapped reads of an entry as a string or a stream.
 */
using Octopus.Data;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageContentsReader
    {
        bool ContainsEntry(byte[] contents, string key);
        Task<IResult<string>> TryGetAsString(Stream packageContentsStream, string key, CancellationToken cancellationToken);
        Task<IResult<Stream>> TryGetEntryStream(Stream packageContentsStream, string key, CancellationToken cancellationToken);
    }
}
