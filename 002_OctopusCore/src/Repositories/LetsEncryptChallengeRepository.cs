/*
 * Holds Let's Encrypt challenge responses in memory, keyed by token, in a concurrent dictionary so
 * adds and reads can run on different threads.
 */
using System.Collections.Concurrent;

namespace Octopus.Core.Repositories
{
    public class LetsEncryptChallengeRepository : ILetsEncryptChallengeRepository
    {
        readonly ConcurrentDictionary<string, string> tokenToResponseDictionary = new ConcurrentDictionary<string, string>();

        public string GetResponseFor(string token)
        {
            // An unknown token leaves response null.
            tokenToResponseDictionary.TryGetValue(token, out var response);
            return response;
        }

        public void AddChallengeResponse(string token, string challengeResponse)
        {
            // TryAdd keeps the first response for a token and silently ignores later ones.
            tokenToResponseDictionary.TryAdd(token, challengeResponse);
        }
    }
}
