/*
 * Converts the context's evaluated custom claims into token claim values after validating each
 * one. Strings recognised as JSON are turned into a JsonElement so they are embedded as structured
 * JSON. Other strings, and JSON that fails to parse, stay as plain strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JetBrains.Annotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Authentication
{
    [UsedImplicitly]
    public class OidcCustomClaimFormatter : ICustomClaimGenerator
    {
        readonly IFormatIdentifier formatIdentifier;

        public OidcCustomClaimFormatter(IFormatIdentifier formatIdentifier)
        {
            this.formatIdentifier = formatIdentifier;
        }

        public IDictionary<string, object> Generate(IOpenIdConnectContext context)
        {
            // Null custom claims are treated as an empty set, which gives an empty result.
            return Format(context.EvaluatedCustomClaims ?? []);
        }

        Dictionary<string, object> Format(Dictionary<string, string> customClaims)
        {
            if (!customClaims.Any())
                return new Dictionary<string, object>();

            var dictionary = new Dictionary<string, object>();
            foreach (var kvp in customClaims)
            {
                // Validation runs outside the try block, so a rejected claim propagates out of
                // Generate instead of falling back to the raw string.
                CustomClaimValidator.ValidateClaim(kvp.Key, kvp.Value);
                object claimValue = kvp.Value;
                try
                {
                    // For example, {"a":1} is parsed and becomes a JsonElement object, so the
                    // token holds an object. The value plain is not JSON and stays a string.
                    if (formatIdentifier.IsJson(kvp.Value))
                    {
                        // standard json serialisation does not preserve the format in an obvious way.
                        // Therefore we serialize them here to preserve the format.
                        claimValue = JsonSerializer.SerializeToElement(JsonSerializer.Deserialize<object>(kvp.Value));
                    }
                }
                catch
                {
                    // in the case that serialization fails, just put the json string into the token
                    claimValue = kvp.Value;
                }
                // Keys come from a dictionary and are therefore unique, so Add cannot hit a
                // duplicate here.
                dictionary.Add(kvp.Key, claimValue);
            }

            return dictionary;
        }
    }
}
