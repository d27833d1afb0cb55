using System.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalvaDor.ExecutionsV2.Persistence
{
    /// <summary>
    /// Stores a trace id as its 32 lower-case hex characters.
    /// </summary>
    public class ActivityTraceIdConverter : ValueConverter<ActivityTraceId, string>
    {
        public ActivityTraceIdConverter() : base(traceId => traceId.ToHexString(),
            value => FromHexString(value))
        {
        }

        // Kept out of the conversion's expression, which cannot hold the span the parser reads.
        static ActivityTraceId FromHexString(string value) => ActivityTraceId.CreateFromString(value.AsSpan());
    }
}
