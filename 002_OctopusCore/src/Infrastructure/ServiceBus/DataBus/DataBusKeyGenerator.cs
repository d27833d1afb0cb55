/*
 * Creates and parses data bus storage keys whose directory names hold the UTC hour of expiration.
 * GenerateKey picks the shorter of two durations and adds it to the clock's current instant. It
 * formats the result to the hour as the directory name and uses a new GUID as the file name.
 * ParseDirectory reads an expiry back from a directory name so retention code can decide what to
 * remove, and returns null for names that do not match. Both directions share one pattern.
 */
using System.Globalization;
using NodaTime;
using NodaTime.Text;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public class DataBusKeyGenerator
{
    /// <summary>
    /// Minutes and seconds are dropped. For example, 15:42 UTC formats as "2024-12-20T15Z", which
    /// parses back as 15:00, up to an hour before the generated expiration.
    /// </summary>
    static readonly InstantPattern DateHourPattern = InstantPattern.Create("yyyy-MM-ddTHH'Z'", CultureInfo.InvariantCulture);
    ILogger logger;
    readonly IClock clock;

    public DataBusKeyGenerator(IClock clock, ILogger logger)
    {
        this.logger = logger;
        this.clock = clock;
    }

    public DataBusKey GenerateKey(Duration timeToBeReceived, Duration maxMessageTimeToLive)
    {
        var now = clock.GetCurrentInstant();
        // For example, 1 hour to be received with a 24 hour max TTL selects 1 hour.
        var selectedDuration = timeToBeReceived < maxMessageTimeToLive ? timeToBeReceived : maxMessageTimeToLive;
        var maxDurationFromNow = Instant.MaxValue - now;
        // Caps the duration at the time left before Instant.MaxValue so that now.Plus cannot
        // overflow.
        var finalDuration = selectedDuration < maxDurationFromNow ? selectedDuration : maxDurationFromNow;
        var expirationTime = now.Plus(finalDuration);
        var directoryName = DateHourPattern.Format(expirationTime);
        var key = Guid.NewGuid().ToString();
        var directory = new DataBusDirectory(expirationTime, directoryName);

        return new DataBusKey(directory, key);
    }

    public DataBusDirectory? ParseDirectory(string directory)
    {
        if (TryParseHourDirectory(directory, out var expirationTime))
        {
            return new DataBusDirectory(expirationTime, directory);
        }

        // Names that do not match are only logged. The null result leaves the directory to the
        // caller.
        logger.Warning("{Directory} date could not be parsed for databus retention. Expected format  like 2024-12-20T15Z", directory);
        return null;
    }

    static bool TryParseHourDirectory(string directoryName, out Instant expirationTime)
    {
        var parseResult = DateHourPattern.Parse(directoryName);
        if (parseResult.Success)
        {
            expirationTime = parseResult.Value;
            return true;
        }

        expirationTime = default;
        return false;
    }
}
