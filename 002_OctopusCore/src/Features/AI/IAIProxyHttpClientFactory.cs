/*
 * Creates HttpClient instances for the AI proxy, either without authorization or with a signing
 * key.
 */
using System.Net.Http;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Features.AI;

public interface IAIProxyHttpClientFactory
{
    HttpClient CreateWithoutAuthorization();
    HttpClient Create(AIProxySigningKey signingKey);
}
