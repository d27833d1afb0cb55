using NodaTime;

namespace Octopus.Core.Extensions;

public static class DateTimeOffsetInstantExtensionMethods
{
    /// <summary>
    /// The instant a date and time stands for, whatever its offset (the same moment in UTC).
    /// </summary>
    public static Instant ToInstantUtc(this DateTimeOffset dateTimeOffset) => Instant.FromDateTimeOffset(dateTimeOffset);
}
