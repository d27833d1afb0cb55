/*
 * Holds helpers shared by service message handlers that create or update accounts.
 * ApplyScopingToAccount resolves environment and tenant names or ids and appends them to the
 * account. ValidateAccountTypeIs logs and throws when the type does not match. StoreAccount
 * inserts or updates the account and records an audit event in a single transaction, and the space
 * partition supplies the space id for that event.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Model.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public abstract class ServiceMessageHandlerCreateAccountBase : ServiceMessageHandlerBase
    {
        protected readonly ISpecificSpacePartition spacePartition;

        protected ServiceMessageHandlerCreateAccountBase(ILog logger, IOctopusRelationalStore store, IEventStore eventStore, ISpecificSpacePartition spacePartition)
            : base(logger, store, eventStore)
        {
            this.spacePartition = spacePartition;
        }

        protected void ApplyScopingToAccount(Account account, string[] environmentIdOrNames, string[] tenantIdOrNames, string[] tenantTags)
        {
            var environmentIds = this.GetEnvironmentIds(environmentIdOrNames);

            var tenantIds = this.GetTenantIds(tenantIdOrNames);

            // Resolved ids are appended to any already on the account; nothing is removed.
            if (environmentIds.Any())
            {
                account.EnvironmentIds.AddRange(environmentIds);
            }

            // Tenant tags are added only when at least one tenant id resolves. With no tenants,
            // any tags passed in are ignored and the tenanted mode is left unchanged.
            if (tenantIds.Any())
            {
                // Scoping to a tenant makes the account usable for both tenanted and untenanted
                // deployments.
                account.TenantedDeploymentParticipation = TenantedDeploymentMode.TenantedOrUntenanted;
                if (tenantTags.Any())
                {
                    account.TenantTags.AddRange(tenantTags);
                }
                account.TenantIds.AddRange(tenantIds);
            }
        }

        protected void StoreAccount(Account account)
        {
            using (var transaction = store.BeginTransaction(Nevermore.RetriableOperation.Create, "ServiceMessageHandlerCreateAccountBase.StoreAccount"))
            {
                // An account without an id is treated as new. A slug is generated from its initial
                // custom id, using the load check to skip ids already taken, and is then
                // lowercased and trimmed before the insert uses it.
                if (string.IsNullOrEmpty(account.Id))
                {
                    var customId = SlugGenerator.GenerateSlug(((IHaveCustomId)account).GetInitialCustomId(), i => transaction.Load<Account>(i) != null).ToLowerInvariant().Trim();
                    transaction.Insert(account, customId);

                    // The event is stored inside the same transaction, so it is written together
                    // with the account when Commit runs.
                    eventStore.Store(transaction, Event.Build(EventCategory.Created, spacePartition.GetSpaceId())
                        .Append("Account ")
                        .AppendReference(account.Name, account.Id)
                        .Append(" has been created"), account);
                }
                else
                {
                    transaction.Update(account);

                    eventStore.Store(transaction, Event.Build(EventCategory.Created, spacePartition.GetSpaceId())
                        .Append("Account ")
                        .AppendReference(account.Name, account.Id)
                        .Append(" has been updated"), account);
                }

                // Commit is the last step, so an exception from the insert, the update or the
                // event store means it never runs.
                transaction.Commit();
            }
        }

        protected void ValidateAccountTypeIs(Account account, AccountType accountType)
        {
            if (account.AccountType != accountType)
            {
                var message = $"Account {account.Name} must be of type {accountType}";
                logger.Error(message);
                throw new Exception(message);
            }
        }
    }
}
