/*
 * An account is a named entity with a changeable slug and settable account details.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Model.Environments.Accounts
{
    public interface IAmAnAccount : ICanChangeSlug, IHaveSlug, INamed
    {
        AccountDetails Details { get; set; }
    }
}
