/*
 * Base class for a deprecation tied to one context type. Enforce first asks the subclass whether
 * this context needs checking, then whether the deprecated feature is still allowed. If it is
 * allowed, it logs the subclass's warning and records one usage through the tracker. If it is not,
 * it throws DeprecationException with the subclass's warning text. Subclasses supply the identity,
 * the schedule and the four hooks.
 */
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Features.Deprecations;

public abstract class Deprecation<TContext> : IDeprecation<TContext>
{
    private readonly IDeprecationUsageTracker usageTracker;

    public abstract DeprecationUsageId DeprecationUsageId { get; }
    public abstract string Title { get; }
    public abstract string Message { get; }
    public abstract Uri Link { get; }
    public virtual bool IsDeprecated => true;
    
    public abstract string Owner { get; }
    public abstract NodaTime.Instant SoftRemovalDate { get; }
    public abstract NodaTime.Instant HardRemovalDate { get; }

    protected abstract Task<bool> ShouldEnforce(TContext context, CancellationToken cancellationToken);
    public abstract Task<bool> IsFeatureEnabled(CancellationToken cancellationToken);
    protected abstract Task<string> GetWarning(TContext context, CancellationToken cancellationToken);
    protected abstract Task LogWarning(TContext context, CancellationToken cancellationToken);
    
    protected Deprecation(IDeprecationUsageTracker usageTracker)
    {
        this.usageTracker = usageTracker;
    }

    public async Task Enforce(object context, CancellationToken cancellationToken)
    {
        // Lets callers that hold only an object run enforcement. A context of another type fails
        // this cast before any hook runs.
        await Enforce((TContext)context, cancellationToken);
    }
    
    public async Task Enforce(TContext context, CancellationToken cancellationToken)
    {
        // When ShouldEnforce is false, the call does not log, does not count and does not throw.
        if (!await ShouldEnforce(context, cancellationToken)) return;
        
        if (await IsFeatureEnabled(cancellationToken))
        {
            await LogWarning(context, cancellationToken);
            await TrackUsage(cancellationToken);
        }
        else
        {        
            // Usage is not tracked on rejection, so stored counts reflect only calls that were let
            // through.
            throw new DeprecationException(await GetWarning(context, cancellationToken));
        }
    }

    public async Task TrackUsage(CancellationToken cancellationToken)
        => await usageTracker.TrackUsage(DeprecationUsageId, cancellationToken);
}

public class DeprecationException(string message) : Exception(message);
