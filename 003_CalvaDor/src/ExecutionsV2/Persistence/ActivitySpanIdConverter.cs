using System.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalvaDor.ExecutionsV2.Persistence
{
    /// <summary>
    /// Stores a span id as its 16 lower-case hex characters.
    /// </summary>
    public class ActivitySpanIdConverter : ValueConverter<ActivitySpanId, string>
    {
        public ActivitySpanIdConverter() : base(spanId => spanId.ToHexString(),
            value => FromHexString(value))
        {
        }

        // Kept out of the conversion's expression, which cannot hold the span the parser reads.
        static ActivitySpanId FromHexString(string value) => ActivitySpanId.CreateFromString(value.AsSpan());
    }
}
