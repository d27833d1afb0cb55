/*
 * Marks an account whose slug can change and which exposes its AccountDetails.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Model.Accounts
{
    public interface IAmAnAccount : ICanChangeSlug
    {
        AccountDetails Details { get; }

    }
}
