/*
 * Forwards audit events to an external log sink chosen by configuration, gated by an on/off flag
 * and a cached license check. SetAuditStreamConfiguration disposes the previous Serilog logger,
 * builds a new one from the configured sink and records whether streaming is active. It then
 * clears the cached license result. EventRaised converts each event into a Serilog LogEvent with
 * the event's fields as properties, and writes it only when all three gates pass.
 */
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Features.AuditStream.License;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Events;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;

namespace Octopus.Core.Auditing.AuditStream;

public class AuditStreamer(
    ILogger octopusLogger,
    IMemoryCache cache,
    ILicenseFeatureChecker<AuditStreamLicenseFeature> featureChecker)
    : IAuditStreamer
{
    /// <summary>
    /// The license result is cached under this key for one hour, and reconfiguration removes it so
    /// a license change is picked up on the next event.
    /// </summary>
    const string CacheKey = "IsAuditStreamFeatureAvailable";
    private static readonly TimeSpan CacheTtlMinutes = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Replaced on each reconfiguration and read by EventRaised; disposal of the previous logger is
    /// attempted before it is replaced.
    /// </summary>
    private Logger? auditLogger;
    private bool active;

    public async Task SetAuditStreamConfiguration(AuditStreamConfiguration auditStreamConfiguration, CancellationToken cancellationToken)
    {
        await TryDispose(cancellationToken);

        // The old logger reference is left in place on this branch, so the false active flag alone
        // stops writes.
        if (auditStreamConfiguration.StreamConfiguration == null)
        {
            active = false;
            octopusLogger.Verbose("No audit stream configuration has been provided so no audit stream will be active.");
        }
        else
        {
            auditLogger = auditStreamConfiguration.StreamConfiguration.ConfigureLogSink(new LoggerConfiguration().WriteTo).CreateLogger();
            active = auditStreamConfiguration.Active;

            octopusLogger.Verbose("Audit stream configuration has been updated. The audit stream is now {Active}", active);
        }

        cache.Remove(CacheKey);
    }

    public void EventRaised(Event @event)
    {
        // Nothing is sent while the stream is inactive or the license does not include the feature.
        var logger = auditLogger;
        // The logger is read once into a local so that the null check and the write below use the
        // same instance, even if reconfiguration swaps the field in between.
        if (!active || logger == null || !IsAuditStreamFeatureAvailable())
        {
            return;
        }

        // The message is written as plain text, so braces in it are not read as placeholders.
        var logEvent = new LogEvent(@event.Occurred, LogEventLevel.Information, null,
                new MessageTemplate(new[] { new TextToken(@event.Message ?? string.Empty) }), Array.Empty<LogEventProperty>())
            .AddPropertyIfNonNull(nameof(Event.Id), @event.Id)
            .AddPropertyIfNonNull(nameof(Event.Category), @event.Category.ToString())
            .AddPropertyIfNonNull(nameof(Event.UserId), @event.UserId?.Value)
            .AddPropertyIfNonNull(nameof(Event.Username), @event.Username)
            .AddPropertyIfNonNull(nameof(Event.IpAddress), @event.IpAddress)
            .AddPropertyIfNonNull(nameof(Event.UserAgent), @event.UserAgent)
            .AddPropertyIfNonNull(nameof(Event.SpaceId), @event.SpaceId?.Value)
            .AddListPropertyIfNotNullOrEmpty(nameof(Event.RelatedDocumentIds), @event.RelatedDocumentIds.ToList());

        logger.Write(logEvent);
    }

    bool IsAuditStreamFeatureAvailable()
    {
        // The feature checker runs only on a cache miss, so the expired-license warning is logged
        // then rather than for every event.
        return cache.GetOrCreate(CacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheTtlMinutes;
            var result = featureChecker.IsAvailable();
            if (!result)
            {
                octopusLogger.Warning("{LicenseExpiredMessage}", AuditStreamLicensePolicy.LicenseExpiredMessage);
            }
            return result;
        });
    }

    private async Task TryDispose(CancellationToken cancellationToken)
    {
        if (auditLogger == null)
        {
            return;
        }

        // Not all audit stream targets will fallback to a file, causing disposal to hang as they try to send the last of their messages
        // Limiting the timeout allows us to move on and garbage collect the old streamer
        var timeout = TimeSpan.FromSeconds(10);

        try
        {
            // On timeout only the wait is abandoned and disposal may keep running in the
            // background; a cancelled token is not caught and propagates to the caller.
            await Task.Run(() =>
                {
                    auditLogger.Dispose();
                }, cancellationToken)
                .WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            octopusLogger.Warning("The previous audit stream logger could not be disposed within {Timeout}. Skipping disposal.", timeout);
        }
    }
}
