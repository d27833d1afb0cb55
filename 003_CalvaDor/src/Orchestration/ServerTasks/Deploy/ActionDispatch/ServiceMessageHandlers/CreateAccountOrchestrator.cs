/*
 * Creates or updates space accounts from script service messages raised during a deployment. The
 * accepted message names come from account type providers that supply a create-account-details
 * handler. For each provider whose message name matches the incoming action, the action's "name"
 * property is checked. Then, inside a unit of work, the account is looked up, built or changed
 * from the message properties, scoped to the deployment's environment and tenant, validated,
 * saved, and recorded in the event store. An existing account is changed only when the message
 * sets updateIfExisting to true and the stored account has the provider's account type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Accounts;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class CreateAccountOrchestrator : ServiceMessageOrchestratorBase, IActionCommandServiceMessageOrchestrator
    {
        readonly IRawEventStore eventStore;
        readonly IValidator<SpaceAccount> accountValidator;
        readonly IReadOnlyCollection<IAccountTypeProvider> accountTypeProviders;
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly IIdAllocator idAllocator;
        readonly ISlugProvider<SpaceAccount, string> slugProvider;

        public CreateAccountOrchestrator(
            IRawEventStore eventStore,
            AccountTypeRegistry accountTypeRegistry,
            IValidator<SpaceAccount> accountValidator,
            Lazy<ISpecificSpacePartition> spacePartition,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IIdAllocator idAllocator,
            ISlugProvider<SpaceAccount, string> slugProvider) : base(unitOfWorkExecutor)
        {
            this.eventStore = eventStore;
            this.accountValidator = accountValidator;
            // Only providers with a non-null handler are kept, so the handler dereferences later
            // in this class always act on a real handler.
            this.accountTypeProviders = accountTypeRegistry.GetAllTypeProviders().Where(p => p.CreateAccountDetailsServiceMessageHandler != null).ToList();
            this.spacePartition = spacePartition;
            this.idAllocator = idAllocator;
            this.slugProvider = slugProvider;
            // Names are projected from the filtered providers without removing duplicates, so two
            // providers sharing a name both contribute an entry.
            SupportedMessageNames = accountTypeProviders.Select(p => p.CreateAccountDetailsServiceMessageHandler.ServiceMessageName).ToList();
        }

        public IReadOnlyCollection<string> SupportedMessageNames { get; }

        public async Task<ScriptOutputActionProcessResult> Execute(ScriptOutputAction action, VariableCollection targetManifestVariables,
            UserId deployedByUserId, DeploymentConnectivityPolicy executionConnectivityPolicy, string manifestVariableSetId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Matching ignores case. If several providers share the action's name, each runs in
            // turn in its own unit of work, so the same account can be written more than once.
            var handlers = accountTypeProviders.Where(p => p.CreateAccountDetailsServiceMessageHandler.ServiceMessageName.Equals(action.Name, StringComparison.OrdinalIgnoreCase)).AsReadOnly();
            foreach (var provider in handlers)
            {
                // The manifest variables are turned into a dictionary so that the environment id,
                // tenant id and tenant tags special variables can be read for scoping below.
                var variableDictionary = targetManifestVariables.ToDictionary();
                
                LogScriptOutputAction(action, $"CreateAccountOrchestrator with {provider.CreateAccountDetailsServiceMessageHandler.GetType().Name}", taskLog);

                // A message that lacks a "name" property with a value is reported through
                // ActionNotValid with the "Name is missing" message.
                var validation = ValidateMessage(action);
                if (!validation.IsValid)
                {
                    ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, validation.Messages);
                }
                // The name is used as an id-or-name filter, so a message whose name equals an
                // existing account's id also finds that account.
                var accountIdOrNames = new[]{action.Properties["name"]};
                await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor>(async (queryExecutor, ct) =>
                {
                    var account = await queryExecutor.Query<SpaceAccount>().FilterByIdOrName(accountIdOrNames).FirstOrDefaultAsync(ct);

                    // This flag is captured before the account variable is reassigned below. The
                    // AuditAndEventStore function later reads it to choose between insert and
                    // update.
                    var isNewAccount = account == null;

                    if (isNewAccount)
                    {
                        var spaceId = spacePartition.Value.GetSpaceId<SpaceAccount>();
                        // A fresh id is allocated from the account id sequence and converted to an
                        // account id.
                        var accountId = (await idAllocator.AllocateIdAsync<Core.Model.Accounts.Account, string>(ct)).ToAccountId();
                        var accountName = action.Properties["name"];
                        // The slug is derived from the name within the scope of this space, so it
                        // is unique among the space's accounts.
                        var accountSlug = await slugProvider.DeriveSlugFromName(accountName, SlugScoping.ForSpace<SpaceAccount>(spaceId), ct);
                        account = new SpaceAccount(
                            spaceId,
                            accountId,
                            accountName,
                            accountSlug, 
                            provider.CreateAccountDetailsServiceMessageHandler.CreateAccountDetails(action.Properties, taskLog));
                        // The description is set only on creation. Updates keep whatever
                        // description the account already has.
                        account.ChangeDescription("Created via Service Message");
                    }
                    else
                    {
                        // For example, updateIfExisting="True" allows the update. A missing or
                        // unparsable value gives false, which throws here.
                        if (!CanUpdateExisting(action))
                            throw new Exception("Cannot update existing account");

                        // The type is checked before the details are replaced, so a message for
                        // one account type cannot overwrite the details of another type.
                        ValidateAccountTypeIs(account, provider.AccountType, taskLog);

                        account.ChangeAccountDetails(provider.CreateAccountDetailsServiceMessageHandler.CreateAccountDetails(action.Properties, taskLog));
                    }

                    // Each scoping list holds the single value taken from the deployment's
                    // manifest variables. Environment and tenant values are resolved to ids, and
                    // tags are passed through as they are.
                    await ApplyScopingToAccount(account,
                        new[]{variableDictionary[SpecialVariables.Environment.Id]},
                        new[]{variableDictionary[SpecialVariables.Deployment.Tenant.Id]},
                        new[]{variableDictionary[SpecialVariables.Deployment.Tenant.Tags]},
                        cancellationToken);

                    // Validation runs after scoping, so the account is checked in its final scoped
                    // state.
                    var validationResult = await accountValidator
                        .ValidateAsync(account, ct);

                    if (!validationResult.IsValid)
                    {
                        ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, validationResult.Errors.Select(f => f.ErrorMessage));
                    }

                    // This local function shares account, isNewAccount, queryExecutor and ct with
                    // the enclosing unit-of-work lambda.
                    async Task AuditAndEventStore(string auditEntryDescription)
                    {
                        if (isNewAccount)
                        {
                            await queryExecutor.InsertAsync(account, ct);

                            // New accounts are inserted and produce an AccountCreated event under
                            // the space id from the partition.
                            await eventStore.StoreAsync(queryExecutor, Event.Build(EventCategory.AccountCreated, spacePartition.Value.GetSpaceId<SpaceAccount>())
                                .Append($"{auditEntryDescription} ")
                                .AppendReference(account.Name, account.Id)
                                .Append(" has been created")
                                .ForModel(account),
                                ct);
                        }
                        else
                        {
                            queryExecutor.Update(account);

                            // Existing accounts are updated and produce an AccountUpdated event
                            // under the account's own SpaceId.
                            await eventStore.StoreAsync(queryExecutor, Event.Build(EventCategory.AccountUpdated, account.SpaceId)
                                .Append($"{auditEntryDescription} ")
                                .AppendReference(account.Name, account.Id)
                                .Append(" has been updated")
                                .ForModel(account),
                                ct);
                        }
                    }

                    // The handler's audit description prefixes the event text, as in
                    // "<description> <account reference> has been created".
                    await AuditAndEventStore(provider.CreateAccountDetailsServiceMessageHandler.AuditEntryDescription);
                }, cancellationToken);
            }

            // The result is empty whatever happened. When no provider matched the action, nothing
            // was done.
            return new ScriptOutputActionProcessResult();
        }

        ServiceMessageValidationResult ValidateMessage(ScriptOutputAction action)
        {
            if (!action.ContainsPropertyWithValue("name"))
            {
                return ServiceMessageValidationResult.Invalid(new []{"Name is missing"});
            }

            return ServiceMessageValidationResult.Valid;
        }
        
        bool CanUpdateExisting(ScriptOutputAction action)
        {
            // A value that bool.TryParse rejects, such as "yes", leaves the out value false, so no
            // update is allowed.
            bool.TryParse(action.Properties["updateIfExisting"], out var canUpdateExisting);
            return canUpdateExisting;
        }

        /// <summary>
        /// Scoping is additive: resolved ids are merged into the account's existing scopes and
        /// never replace them.
        /// </summary>
        protected async Task ApplyScopingToAccount(SpaceAccount spaceAccount, string[] environmentIdOrNames, string[] tenantIdOrNames, string[] tenantTags,
            CancellationToken cancellationToken)
        {
            var environmentIds = await GetEnvironmentIds(environmentIdOrNames, cancellationToken);
            var tenantIds = await GetTenantIds(tenantIdOrNames, cancellationToken);

            // The environment ids are merged through a HashSet, so duplicates collapse. For
            // example, existing {A} plus resolved {A, B} gives {A, B}.
            if (environmentIds.Any())
            {
                spaceAccount.ChangeEnvironmentIds(spaceAccount.EnvironmentIds
                    .Concat(environmentIds)
                    .ToHashSet());
            }

            // Tenant ids and tags are appended without removing duplicates, and the mode becomes
            // TenantedOrUntenanted. The tags are applied only when at least one tenant id
            // resolved.
            if (tenantIds.Any())
            {
                spaceAccount.ChangeTenantedDeploymentContext(TenantedDeploymentMode.TenantedOrUntenanted,
                    spaceAccount.TenantIds.Concat(tenantIds).ToArray(),
                    spaceAccount.TenantTags.Concat(tenantTags).ToArray());
            }
        }
        
        void ValidateAccountTypeIs(SpaceAccount spaceAccount, AccountType accountType, ITaskLog taskLog)
        {
            // The account type is compared against the details stored on the account. On a
            // mismatch, the error is written to the task log and then thrown, which aborts the
            // unit of work.
            if (spaceAccount.Details.AccountType != accountType)
            {
                var error = $"Account {spaceAccount.Name} must be of type {accountType.Value}";
                taskLog.Error(error);
                throw new Exception(error);
            }
        }
    }
}
