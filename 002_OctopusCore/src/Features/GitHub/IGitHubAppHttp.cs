/*
 * Declares raw HTTP helpers for GitHub App routes: a typed Get, typed and untyped Post overloads,
 * and an untyped Put. Each takes a route string and a token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppHttp
    {
        /// <summary>
        /// The class constraint limits typed responses to reference types.
        /// </summary>
        Task<TResponse> Get<TResponse>(string route, string token, CancellationToken  cancellationToken) where TResponse : class;
        Task<TResponse> Post<TResponse>(string route, string token, CancellationToken  cancellationToken) where TResponse : class;
        /// <summary>
        /// Only this overload marks the token as nullable, and it also carries a payload object.
        /// </summary>
        Task<TResponse> Post<TResponse>(string route, string? token, object payload, CancellationToken cancellationToken) where TResponse : class;
        Task Post(string route, string token, object payload, CancellationToken cancellationToken);
        Task Put(string route, string token, object payload, CancellationToken cancellationToken);
    }
}
