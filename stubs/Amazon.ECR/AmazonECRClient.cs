// Stand-in for the AWS SDK's ECR client (outside code that no registry here serves): written from this program's calls; GetAuthorizationToken is sent for real, signed with Signature Version 4.
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Amazon.ECR.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;

namespace Amazon.ECR;

public class AmazonECRException : AmazonServiceException
{
    public AmazonECRException(string message) : base(message)
    {
    }
}

/// <summary>
/// Calls the ECR API of one region with the given credentials, or with the machine's default
/// credential chain (environment, profile, instance role) when none are given.
/// </summary>
public class AmazonECRClient : IDisposable
{
    const string ServiceName = "ecr";
    const string TargetPrefix = "AmazonEC2ContainerRegistry_V20150921";
    const string ContentType = "application/x-amz-json-1.1";
    static readonly HttpClient Http = new();

    readonly AWSCredentials? credentials;
    readonly RegionEndpoint region;

    public AmazonECRClient(RegionEndpoint region) : this(null, region)
    {
    }

    public AmazonECRClient(AWSCredentials? credentials, RegionEndpoint region)
    {
        this.credentials = credentials;
        this.region = region ?? throw new ArgumentNullException(nameof(region));
    }

    /// <summary>
    /// The request argument is never read and the body is always an empty JSON object; the SDK
    /// client serializes the request's registry ids, which this stub's request type does not have.
    /// </summary>
    public async Task<GetAuthorizationTokenResponse> GetAuthorizationTokenAsync(GetAuthorizationTokenRequest request, CancellationToken cancellationToken = default)
    {
        using var document = await Invoke("GetAuthorizationToken", "{}", cancellationToken).ConfigureAwait(false);
        var response = new GetAuthorizationTokenResponse();
        if (document.RootElement.TryGetProperty("authorizationData", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                response.AuthorizationData.Add(new AuthorizationData
                {
                    AuthorizationToken = item.TryGetProperty("authorizationToken", out var token) ? token.GetString() ?? "" : "",
                    ProxyEndpoint = item.TryGetProperty("proxyEndpoint", out var endpoint) ? endpoint.GetString() ?? "" : "",
                    // Timestamps come as seconds since the Unix epoch.
                    ExpiresAt = item.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.Number
                        ? DateTimeOffset.UnixEpoch.AddSeconds(expires.GetDouble()).UtcDateTime
                        : DateTime.MinValue
                });
            }
        }
        return response;
    }

    async Task<JsonDocument> Invoke(string operation, string payload, CancellationToken cancellationToken)
    {
        var identity = await (credentials ?? DefaultAWSCredentialsIdentityResolver.GetCredentials()).GetCredentialsAsync().ConfigureAwait(false);
        var dnsSuffix = string.IsNullOrEmpty(region.PartitionDnsSuffix) ? "amazonaws.com" : region.PartitionDnsSuffix;
        var host = $"api.ecr.{region.SystemName}.{dnsSuffix}";
        var target = $"{TargetPrefix}.{operation}";
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["content-type"] = ContentType,
            ["host"] = host,
            ["x-amz-date"] = amzDate,
            ["x-amz-target"] = target
        };
        if (!string.IsNullOrEmpty(identity.Token))
            headers["x-amz-security-token"] = identity.Token;

        var authorization = SignatureV4.Authorization("POST", "/", headers, payload, identity.AccessKey, identity.SecretKey, region.SystemName, ServiceName, now);

        using var message = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/");
        message.Content = new StringContent(payload, Encoding.UTF8);
        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType);
        message.Headers.TryAddWithoutValidation("X-Amz-Date", amzDate);
        message.Headers.TryAddWithoutValidation("X-Amz-Target", target);
        if (headers.TryGetValue("x-amz-security-token", out var sessionToken))
            message.Headers.TryAddWithoutValidation("X-Amz-Security-Token", sessionToken);
        message.Headers.TryAddWithoutValidation("Authorization", authorization);

        using var response = await Http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A failing status throws at once with no retries, unlike the SDK client, which retries
        // throttled and transient failures.
        if (!response.IsSuccessStatusCode)
            throw new AmazonECRException($"{operation} failed ({(int)response.StatusCode}): {ErrorMessage(body)}");
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }

    static string ErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var type = root.TryGetProperty("__type", out var t) ? t.GetString() : null;
            var text = root.TryGetProperty("message", out var m) ? m.GetString()
                : root.TryGetProperty("Message", out var m2) ? m2.GetString() : null;
            return string.Join(": ", new[] { type, text }.Where(s => !string.IsNullOrEmpty(s)));
        }
        catch (JsonException)
        {
            return body;
        }
    }

    /// <summary>
    /// This method does nothing, unlike the SDK client's Dispose, which releases the client's
    /// resources; all instances share the static HttpClient, and it is never disposed.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>AWS Signature Version 4 for a request whose headers are all signed.</summary>
static class SignatureV4
{
    public static string Authorization(string method, string path, SortedDictionary<string, string> headers, string payload,
                                       string accessKey, string secretKey, string region, string service, DateTime utcNow)
    {
        var amzDate = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var dateStamp = utcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var scope = $"{dateStamp}/{region}/{service}/aws4_request";

        var canonicalHeaders = string.Concat(headers.Select(h => $"{h.Key}:{h.Value.Trim()}\n"));
        var signedHeaders = string.Join(";", headers.Keys);
        var canonicalRequest = string.Join("\n", method, path, "", canonicalHeaders, signedHeaders, Hex(SHA256.HashData(Encoding.UTF8.GetBytes(payload))));
        var stringToSign = string.Join("\n", "AWS4-HMAC-SHA256", amzDate, scope, Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest))));

        var key = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
        key = Hmac(key, region);
        key = Hmac(key, service);
        key = Hmac(key, "aws4_request");
        var signature = Hex(Hmac(key, stringToSign));

        return $"AWS4-HMAC-SHA256 Credential={accessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}";
    }

    static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
