/*
 * Fetches a Helm repository index and parses it in one call. GetHelmFile builds the index address
 * from the feed address and attaches the credentials when a password is set. It sends a GET
 * through the injected HttpClient, fails on a non-success status, and deserialises the YAML body
 * into a HelmFile. The client, address and credentials are fixed at construction, so one instance
 * serves one feed.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Http;
using Octopus.Data.Model;
using Octopus.Core.Serialization.Yaml;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Octopus.Core.Packages.Helm;

/// <summary>
/// Reads a Helm repository's index.yaml from the feed's address, sending the feed's credentials when a
/// password is set.
/// </summary>
public class HelmEndpointProxy : IHelmEndpointProxy
{
    readonly HttpClient client;
    readonly Uri feedUri;
    readonly string? username;
    readonly SensitiveString? password;

    public HelmEndpointProxy(HttpClient client, Uri feedUri, string? username, SensitiveString? password)
    {
        this.client = client;
        this.feedUri = feedUri;
        this.username = username;
        this.password = password;
    }

    public async Task<HelmFile> GetHelmFile(CancellationToken cancellationToken)
    {
        // Trailing slashes are trimmed before the path is appended. A feed address written with or
        // without a final '/' therefore yields exactly one slash before index.yaml.
        var indexUri = new Uri(feedUri.AbsoluteUri.TrimEnd('/') + "/index.yaml");
        using var request = new HttpRequestMessage(HttpMethod.Get, indexUri);
        if (password != null)
            request.Headers.AddAuthenticationHeader(username!, password.Value);

        using var response = await client.SendAsync(request, cancellationToken);
        // Any status outside the success range becomes an HttpRequestException, and nothing is
        // read from the body. The message carries the index address, the numeric status and the
        // reason phrase.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The Helm repository index at {indexUri} could not be read (Status Code {(int)response.StatusCode}). Reason: {response.ReasonPhrase}");

        var yaml = await response.Content.ReadAsStringAsync(cancellationToken);
        // Keys are matched in camel case and versions are read through VersionYamlTypeConverter.
        // Keys that HelmFile lacks are skipped rather than failing the read. A new deserializer is
        // built on every call.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithTypeConverter(new VersionYamlTypeConverter())
            .IgnoreUnmatchedProperties()
            .Build();
        return deserializer.Deserialize<HelmFile>(yaml);
    }
}
