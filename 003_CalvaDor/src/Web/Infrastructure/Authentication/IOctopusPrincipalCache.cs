/*
 * Looks up internal principals by candidate API key, or by identification token within an
 * authentication source.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IOctopusPrincipalCache
    {
        IOctopusPrincipalInternal GetPrincipalForApiKey(string candidateApiKey);
        IOctopusPrincipalInternal GetPrincipalForIdentificationToken(Guid identificationToken, AuthenticationSourceDescriptor authenticationSource);
    }
}
