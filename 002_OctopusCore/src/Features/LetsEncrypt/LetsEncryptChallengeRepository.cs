/*
 * Keeps Let's Encrypt challenge responses in memory, keyed by token, in a thread-safe dictionary
 * shared by every caller of this instance.
 */
using System.Collections.Concurrent;

namespace Octopus.Core.Features.LetsEncrypt
{
    public class LetsEncryptChallengeRepository : ILetsEncryptChallengeRepository
    {
        private readonly ConcurrentDictionary<string, string> tokenToResponseDictionary = new();

        public string GetResponseFor(string token)
        {
            tokenToResponseDictionary.TryGetValue(token, out var response);
            // An unknown token yields null.
            return response;
        }

        public void AddChallengeResponse(string token, string challengeResponse)
        {
            // A token already present keeps its first response, and the new one is ignored.
            tokenToResponseDictionary.TryAdd(token, challengeResponse);
        }
    }
}
