/*
 * Maps accounts to API resources, with one overload for space accounts and one for platform hub
 * accounts, each returning its own resource type.
 */
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;

namespace Octopus.Core.Features.Accounts.Mapping
{
    public interface ICreateAccountResourceFromAccount
    {
        AccountResource Create(SpaceAccount spaceAccount);
        PlatformHubAccountResource Create(PlatformHubAccount account);
    }
}
