/*
 * Extends IAuthCache with two web lookups: a user for an identification token, and a principal for
 * a user under an authentication source. Both results are nullable.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Users;
using Octopus.Core.Security;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.Web.Infrastructure.Authentication;

public interface IWebAuthCache : IAuthCache
{
    Task<IUser?> GetUserForIdentificationToken(Guid identificationToken, CancellationToken cancellationToken);

    Task<OctopusPrincipal?> GetPrincipalFor(IUser user,
        AuthenticationSourceDescriptor sourceDescriptor,
        CancellationToken cancellationToken);
}
