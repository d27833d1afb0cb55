/*
 * Declares asynchronous feed lookups: all feeds as FeedDto values, and the built-in feed, which
 * may be null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IFeedDtoRepository
{
    Task<IReadOnlyCollection<FeedDto>> GetFeedArguments(CancellationToken cancellationToken);
    Task<FeedDto?> GetBuiltInFeed(CancellationToken cancellationToken);
}
