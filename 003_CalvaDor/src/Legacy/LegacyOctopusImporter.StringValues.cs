/*
 * Turns legacy imported values into strings and scope entries. StringValue unwraps typed JSON
 * values, decrypting encrypted ones with the deployment manager certificate and flagging them
 * through isSecure; other values are formatted culture-invariantly. AddToSpec passes a raw value
 * through a mapping and stores it in a scope field only when both strings are non-blank. Tok wraps
 * a name in substitution syntax.
 */
using System;
using System.Globalization;
using Octopus.Platform.Model;
using Raven.Abstractions.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        static void AddToSpec(ScopeSpecification spec, ScopeField field, string val, Func<string, string> map)
        {
            if (string.IsNullOrWhiteSpace(val))
                return;

            var real = map(val);

            // A blank mapping result leaves the field unset, so an empty scope value is never
            // stored.
            if (string.IsNullOrWhiteSpace(real))
                return;

            // Overwrites any value already held for this field.
            spec[field] = new ScopeValue(real);
        }

        string StringValue(object value)
        {
            bool ignore;
            return StringValue(value, out ignore);
        }

        string StringValue(object value, out bool isSecure)
        {
            isSecure = false;
            if (value is DynamicJsonObject)
            {
                var type = ((DynamicJsonObject)value).GetValue("$type")?.ToString() ?? string.Empty;
                // PlainText is tested first, so a type name containing both markers is returned
                // unencrypted; an unmatched type falls through to the general formatting below.
                if (type.Contains("PlainText"))
                {
                    return ((DynamicJsonObject)value).GetValue("Value")?.ToString() ?? string.Empty;
                }
                if (type.Contains("Encrypted"))
                {
                    isSecure = true;
                    var encryptedAsBase64 = ((DynamicJsonObject)value).GetValue("Value")?.ToString() ?? string.Empty;
                    return Crypto.Pkcs.Decrypt(deploymentManagerEncryptionCertificate.Value, encryptedAsBase64);
                }
            }
            if (value == null)
                return null;

            if (value is DateTime)
            {
                var asDateTime = (DateTime) value;
                // The round-trip format keeps full precision and the kind or offset, independent
                // of the current culture.
                return asDateTime.ToString("O", CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset)
            {
                var asDateTimeOffset = (DateTimeOffset)value;
                return asDateTimeOffset.ToString("O", CultureInfo.InvariantCulture);
            }
            var formattable = value as IFormattable;
            if (formattable != null)
            {
                // Invariant culture makes 1.5 format as "1.5" even where the thread culture uses a
                // comma.
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        static string Tok(string variable)
        {
            // Tok("Name") yields "#{Name}".
            return "#{" + variable + "}";
        }
    }
}
