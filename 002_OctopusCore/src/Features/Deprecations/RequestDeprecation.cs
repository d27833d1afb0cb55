using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Base;
namespace Octopus.Core.Features.Deprecations;

/// <summary>
/// Request counterpart of CommandDeprecation. ShouldEnforce always returns true, so every matching
/// request is flagged.
/// </summary>
public abstract class RequestDeprecation<TRequest, TResponse> : Deprecation<TRequest> where TRequest : IRequest<TRequest, TResponse> where TResponse : IResponse
{
    // By default, we blanket turn on the Obsolete attributes for all resource operations (with the ==Octopus-Deprecated== header).
    // This is to ensure that, by the time a functionality is deprecated, we've already shipped an instance where consumers can already
    // see these Deprecated indicators. This enables us to deprecate at-will without worrying about the ==Octopus-Deprecated== header
    // being shipped all at once alongside a breaking change. Especially where a breaking change means a major version change, rare for us.
    protected override Task<bool> ShouldEnforce(TRequest context, CancellationToken cancellationToken) => Task.FromResult(true);

    /// <summary>
    /// The usage tracker is handed to the base deprecation unchanged.
    /// </summary>
    protected RequestDeprecation(IDeprecationUsageTracker usageTracker)
        : base(usageTracker)
    {
    }
}
