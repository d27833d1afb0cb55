using Octopus.Data;
using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// The contract that must be fulfilled to register a step package source with the server. An example of this would
    /// be something like an update feed, which may output a list of actions that may be installed or updated.
    /// </summary>
    public interface IStepPackageSource
    {
        /// <summary>
        /// Returns an index of feed items whose content is fetched later. A failed index read comes
        /// back in the result.
        /// </summary>
        Task<IResult<IReadOnlyList<IStepPackageFeedItem>>> GetPackageIndex(CancellationToken cancellationToken);
    }
}
