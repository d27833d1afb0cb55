/*
 * Scans tracked objects whose target is TComponent and logs every one alive longer than the
 * suspicious threshold. It logs at Debug until the object passes the warning threshold and at
 * Warning after that. Warnings are throttled per correlation id. A warned id is recorded with the
 * instant of its warning, and each Execute first purges ids whose warning is at least the minimum
 * interval old. As a result, an id warns at most once per interval.
 */
using NodaTime;
using NodaTime.Extensions;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.CoreUtilities.Extensions;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

internal abstract class BaseDurationPolicy<TComponent> : ILifeTimerPolicy where TComponent : class
{
    readonly IClock clock;
    readonly ILogger logger;
    /// <summary>
    /// Maps a correlation id to the instant its last Warning was written. Only Warning-level
    /// entries are added, so Debug messages repeat on every run.
    /// </summary>
    readonly Dictionary<CorrelationId, Instant> offenderRegister;

    protected BaseDurationPolicy(IClock clock, ILogger logger)
    {
        this.clock = clock;
        this.logger = logger;

        offenderRegister = new Dictionary<CorrelationId, Instant>();
    }

    /// <summary>
    /// Subclasses may override these three thresholds; the Git duration policy keeps the defaults.
    /// </summary>
    protected virtual Duration SuspiciousIfOlderThan => Duration.FromSeconds(15);
    protected virtual Duration WarnIfOlderThan => Duration.FromMinutes(5);
    protected virtual Duration MinimumWarningInterval => Duration.FromMinutes(1);

    public async Task Execute(LifetimeTrackedObject[] lifeTimers, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var now = clock.GetCurrentInstant();

        // The purge must run before the register check below; otherwise an id warned long ago
        // would stay muted for good.
        InvalidateOffenderRegister(now);

        var queries = new
        {
            suspiciousCutoffTime = now.Minus(SuspiciousIfOlderThan).ToDateTimeOffset()
        };

        var suspicious = lifeTimers
            .Where(lt => lt.Target is TComponent)
            .Where(lt => lt.CreatedAt < queries.suspiciousCutoffTime)
            .ToArray();

        // nothing to do, yet...
        if (suspicious.None())
            return;

        foreach (var lifeTimer in suspicious)
        {
            var transaction = (TComponent)lifeTimer.Target;
            // Units of work whose name carries the long-running task prefix are exempt, however
            // old they are.
            if (transaction is UnitOfWork uow && uow.Name.StartsWith(UnitOfWorkLifetimeTags.LongRunningTaskScope))
            {
                continue;
            }

            // The register is keyed by correlation id, so once one object is warned, other
            // offenders sharing that id are also skipped until the entry expires.
            if (offenderRegister.ContainsKey(lifeTimer.CorrelationId))
                continue;

            var componentAge = now - lifeTimer.CreatedAt.ToInstant();
            LogEventLevel logLevel;
            // With the defaults, an object created 6 minutes ago logs a Warning and registers its
            // id. At the next poll 10 seconds later it is skipped. An object 20 seconds old logs
            // at Debug on every run.
            if (lifeTimer.CreatedAt < now.Minus(WarnIfOlderThan).ToDateTimeOffset())
            {
                logLevel = LogEventLevel.Warning;
                offenderRegister[lifeTimer.CorrelationId] = now;
            }
            else
            {
                logLevel = LogEventLevel.Debug;
            }

            logger.Write(logLevel,
                "{ComponentType} created with {CorrelationId} has been alive for {ComponentAge}.",
                transaction.GetType().Name,
                lifeTimer.CorrelationId,
                componentAge);
        }
    }

    void InvalidateOffenderRegister(Instant currentTime)
    {
        using var operation = logger
            .BeginTimedOperation("{Name} LifeTimerPolicy ", [typeof(TComponent).Name])
            .WithLogEventLevel(LogEventLevel.Verbose)
            .WithWarningDuration(TimeSpan.FromSeconds(10));
        foreach (var (id, logged) in offenderRegister)
        {
            // An entry logged 40 seconds ago stays, while one logged 60 or more seconds ago is
            // removed, re-enabling warnings for that id.
            if (currentTime - logged < MinimumWarningInterval)
            {
                continue;
            }

            offenderRegister.Remove(id);
        }

        operation.Complete();
    }
}
