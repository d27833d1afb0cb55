/*
 * A feed that also exposes its location as a URI string.
 */
using Octopus.Core.Packages;

namespace Octopus.Core.Model.NuGet
{
    public interface IFeedWithUri : IFeed
    {
        string FeedUri { get; }
    }
}
