using Octopus.Data;
using Octopus.Core.Extensions;
using Octopus.Versioning;

namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Represents an item in a feed. Where the downloading and reading of an <see cref="IStepPackageMetadata"/> is
    /// fully deferred until on-demand.
    /// </summary>
    public interface IStepPackageFeedItem
    {
        /// <summary>
        /// Identifier is available at once. Only content and metadata need a fetch, and each
        /// reports failure per item.
        /// </summary>
        StepPackageIdentifier Identifier { get; }
        Task<IResult<byte[]>> Content(CancellationToken cancellationToken = default);
        Task<IResult<IStepPackageMetadata>> Metadata(CancellationToken cancellationToken = default);
    }
}
