/*
 * Supplies fixed internal principals for system work: admin, runner and auth processing, including
 * gRPC auth processing. It also supplies a gRPC client principal, whose only input is the
 * Permission array the caller passes in.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Data.Model.User;

namespace Octopus.Core.Security
{
    public interface IUnScopedPrincipalFactory
    {
        IOctopusPrincipalInternal SystemAdmin();
        IOctopusPrincipalInternal SystemRunner();
        IOctopusPrincipalInternal AuthProcessor();
        IOctopusPrincipalInternal GrpcClientAuthProcessor();
        IOctopusPrincipalInternal GrpcClient(Permission[] permissions);
    }
}
