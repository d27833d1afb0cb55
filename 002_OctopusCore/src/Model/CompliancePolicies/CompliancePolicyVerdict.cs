/*
 * Represents the outcome of a compliance policy check as one of four fixed, string-backed
 * instances, and converts between those instances and their text. Parse and TryParse map the
 * exact, case-sensitive strings "allowed", "denied", "out_of_scope" and "invalid" back to the
 * shared static instances, so parsed values compare equal to the constants. Match lets callers
 * branch on the verdict without writing their own switch. The JSON converter reads through Parse
 * and writes the Value text, so a verdict round-trips as a plain JSON string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Core.Model.CompliancePolicies
{
    [JsonConverter(typeof(CompliancePolicyVerdictJsonConverter))]
    public record CompliancePolicyVerdict : IParsable<CompliancePolicyVerdict>
    {
        public static readonly CompliancePolicyVerdict Allowed = new("allowed");
        public static readonly CompliancePolicyVerdict Denied = new("denied");
        public static readonly CompliancePolicyVerdict OutOfScope = new("out_of_scope");
        public static readonly CompliancePolicyVerdict Invalid = new("invalid");

        // Use a blank string to mark a sentinel value
        static readonly CompliancePolicyVerdict Unknown = new("");

        /// <summary>
        /// The constructor is private, so the four public statics and the sentinel are the only
        /// instances, and as a record, equality compares Value.
        /// </summary>
        CompliancePolicyVerdict(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;

        /// <summary>
        /// Runs exactly one of the four delegates, chosen by Value. The sentinel handed out by a
        /// failed TryParse matches none of them and throws InvalidOperationException.
        /// </summary>
        public T Match<T>(Func<T> allowed, Func<T> denied, Func<T> outOfScope, Func<T> invalid) =>
            Value switch
            {
                "allowed" => allowed(),
                "denied" => denied(),
                "out_of_scope" => outOfScope(),
                "invalid" => invalid(),
                _ => throw new InvalidOperationException($"Unable to match compliance policy verdict '{Value}'")
            };

        public static CompliancePolicyVerdict Parse(string s, IFormatProvider? provider) =>
            TryParse(s, provider, out var result)
                ? result
                : throw new FormatException($"Cannot parse '{s}' to '{nameof(CompliancePolicyVerdict)}'");

        public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider,
            [MaybeNullWhen(false)] out CompliancePolicyVerdict result)
        {
            (result, var parsed) = s switch
            {
                "allowed" => (Allowed, true),
                "denied" => (Denied, true),
                "out_of_scope" => (OutOfScope, true),
                "invalid" => (Invalid, true),
                _ => (Unknown, false)
            };

            return parsed;
        }
    }

    class CompliancePolicyVerdictJsonConverter : JsonConverter<CompliancePolicyVerdict>
    {
        /// <summary>
        /// Any text other than the four known values throws FormatException from Parse, and so does
        /// a JSON null, because GetString gives null and TryParse rejects it.
        /// </summary>
        public override CompliancePolicyVerdict Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) =>
            CompliancePolicyVerdict.Parse(reader.GetString()!, CultureInfo.InvariantCulture);

        public override void Write(Utf8JsonWriter writer, CompliancePolicyVerdict value,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
