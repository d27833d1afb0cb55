/*
 * Stores a challenge response under a token and looks it up.
 */
namespace Octopus.Core.Repositories
{
    public interface ILetsEncryptChallengeRepository
    {
        string GetResponseFor(string token);
        void AddChallengeResponse(string token, string challengeResponse);
    }
}
