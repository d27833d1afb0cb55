/*
 * Writes a readable summary of an OIDC token to the task log at verbose level. It parses the token
 * and shows the issuer and subject, then lists every claim outside the standard set. Claims that
 * share a name are grouped under one heading.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.IdentityModel.JsonWebTokens;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Authentication
{
    public static class OpenIdTokenLogger
    {
        public static void OpenIdConnectTokenLogger(ITaskLog taskLog, string openIdConnectToken)
        {
            foreach (var log in GetOpenIdConnectTokenDetailsToLog(openIdConnectToken))
            {
                taskLog.Verbose(log);
            }
        }

        public static string[] GetOpenIdConnectTokenDetailsToLog(string openIdConnectToken)
        {
            // ReadJsonWebToken only parses the token and does not check its signature; a malformed
            // token throws here.
            var openIdConnectJwt = new JsonWebTokenHandler().ReadJsonWebToken(openIdConnectToken);

            var log = new List<string>()
            {
                "Generated Federated Token details:",
                FormatClaim("Issuer", openIdConnectJwt.Issuer),
                FormatClaim("Subject", openIdConnectJwt.Subject),
            };
            // This heading is written even when the token has no custom claims.
            log.Add("Custom claims:");
            var claimsToExcludeFromLogging = OidcStaticTokenConfiguration.SupportedClaims.Concat(OidcStaticTokenConfiguration.OtherDefaultClaims);

            // GroupBy keeps groups in the order their first claim appears in the token, so the log
            // follows the token's claim order.
            var otherClaimsGroupedByClaimName = openIdConnectJwt.Claims.Where(c => !claimsToExcludeFromLogging.Contains(c.Type)).GroupBy(c => c.Type).Select(c => (c.Key, c.ToList()));
            foreach (var (key, values) in otherClaimsGroupedByClaimName)
            {
                // A single value fits on one line, for example " - feed: my-feed". Repeated claims
                // get a " - name:" heading followed by one indented line for each value.
                if (values.Count == 1)
                {
                    log.Add(FormatClaim(key, values[0].Value));
                    continue;
                }

                log.Add(FormatKey(key));
                foreach (var claim in values)
                {
                    log.Add($"    {claim.Value}");
                }
            }
            return log.ToArray();
        }

        static string FormatKey(string k)
        {
            return " - " + k + ":";
        }

        static string FormatClaim(string k, string v)
        {
            return FormatKey(k) + " " + v;
        }
    }
}
