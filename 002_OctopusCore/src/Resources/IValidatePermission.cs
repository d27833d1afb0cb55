/*
 * Checks a single-partition principal against permissions through a validate function that the
 * caller supplies. The generic IsAuthorized lets the caller return its own type, with
 * convertResult mapping AuthorizationResult values into that type. MatchType calls one of three
 * handlers: one for none, one for run-system, or one for a specific permission.
 */
using System;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Certificates;
using CalvaDor.MessageContracts.Features.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public interface IValidatePermission
    {
        AuthorizationResult IsAuthorized(ISinglePartitionPrincipal principal, Func<Permission, AuthorizationResult> validate);
        T IsAuthorized<T>(ISinglePartitionPrincipal principal, Func<Permission, T> validate, Func<AuthorizationResult, T> convertResult);
        T MatchType<T>(Func<T> noneHandler, Func<T> runSystemHandler, Func<Permission, T> permissionHandler);
    }
}
