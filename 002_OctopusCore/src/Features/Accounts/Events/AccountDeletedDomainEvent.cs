/*
 * Carries a deleted space account as a domain event; the account is set once in the constructor
 * and only read afterwards.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;

namespace Octopus.Core.Features.Accounts.Events;

public class AccountDeletedDomainEvent : IDomainEvent
{
    public AccountDeletedDomainEvent(SpaceAccount account)
    {
        Account = account;
    }
        
    public SpaceAccount Account { get; }
}
