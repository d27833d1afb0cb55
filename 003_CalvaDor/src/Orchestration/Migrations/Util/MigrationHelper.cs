/*
 * Migration helpers: a check that a string is an absolute URI, and a GET to a caller-supplied
 * callback URI that can carry the resulting package id and version as query parameters.
 */
using System;
using System.Net.Http;
using Nancy.Helpers;

namespace CalvaDor.Orchestration.Migrations.Util
{
    public static class MigrationHelper
    {
        /// <summary>
        /// Placed after the version in encrypted package file names.
        /// </summary>
        public static string EncryptedPackageMetaLabel = "+encrypted";

        public static bool IsValidUri(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Blank strings and relative paths such as /callback return false. Callers treat false
            // as "no feed" or "no callback".
            return Uri.TryCreate(value, UriKind.Absolute, out var _);
        }

        public static void MakeRequestCallbackIfAvailable(string callbackUri, string appendPackageId = null, string appendPackageVersion = null)
        {
            if (!IsValidUri(callbackUri))
            {
                return;
            }

            using (var httpClient = new HttpClient())
            {
                // A callback taking over ten seconds fails with an exception instead of blocking
                // the task.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                if (!string.IsNullOrEmpty(appendPackageId))
                {
                    appendPackageId = HttpUtility.UrlEncode(appendPackageId);
                    if (callbackUri.Contains("?"))
                    {
                        callbackUri += $"&packageId={appendPackageId}";
                    }
                    else
                    {
                        callbackUri += $"?packageId={appendPackageId}";
                    }
                }
                if (!string.IsNullOrEmpty(appendPackageVersion))
                {
                    appendPackageVersion = HttpUtility.UrlEncode(appendPackageVersion);
                    if (callbackUri.Contains("?"))
                    {
                        callbackUri += $"&packageVersion={appendPackageVersion}";
                    }
                    else
                    {
                        callbackUri += $"?packageVersion={appendPackageVersion}";
                    }
                }
                using (var request = httpClient.GetAsync(callbackUri).Result)
                {
                    // Any status outside 2xx throws, so callers see a rejecting endpoint as an
                    // error.
                    if (!request.IsSuccessStatusCode)
                    {
                        throw new Exception($"Failed to call the callbackUri: {callbackUri}.");
                    }
                }
            }
        }
    }
}
