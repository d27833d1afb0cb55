/*
 * Migration task helpers: one checks that a string is an absolute URI, and one calls an optional
 * callback URL with the package id and version added as query parameters.
 */
using System.Net.Http;
using System.Web;

namespace CalvaDor.Orchestration.ServerTasks.Migrations.Util;

public static class MigrationHelper
{
    public static bool IsValidUri(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return Uri.TryCreate(value, UriKind.Absolute, out _);
    }

    public static void MakeRequestCallbackIfAvailable(HttpClient httpClient, string callbackUri,
        string? appendPackageId = null, string? appendPackageVersion = null)
    {
        // An empty or relative callback is skipped silently rather than treated as an error.
        if (!IsValidUri(callbackUri))
            return;

        // The timeout is set on the caller's client, so it stays in effect after this call.
        httpClient.Timeout = TimeSpan.FromSeconds(10);

        if (!string.IsNullOrEmpty(appendPackageId))
        {
            appendPackageId = HttpUtility.UrlEncode(appendPackageId);
            if (callbackUri.Contains("?"))
                callbackUri = callbackUri + "&packageId=" + appendPackageId;
            else
                callbackUri = callbackUri + "?packageId=" + appendPackageId;
        }

        if (!string.IsNullOrEmpty(appendPackageVersion))
        {
            appendPackageVersion = HttpUtility.UrlEncode(appendPackageVersion);
            if (callbackUri.Contains("?"))
                callbackUri = callbackUri + "&packageVersion=" + appendPackageVersion;
            else
                callbackUri = callbackUri + "?packageVersion=" + appendPackageVersion;
        }

        // Blocks until the request completes; any non-success status code throws.
        using var response = httpClient.GetAsync(callbackUri).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
            throw new Exception($"Failed to call the callbackUri: {callbackUri}.");
    }

    public static string EncryptedPackageMetaLabel = "+encrypted";
}
