/*
 * Stores Let's Encrypt challenge responses by token. Lookup returns a nullable response, and both
 * signatures allow null arguments.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Features.LetsEncrypt
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public interface ILetsEncryptChallengeRepository
    {
        string? GetResponseFor(string? token);
        void AddChallengeResponse(string? token, string? challengeResponse);
    }
}
