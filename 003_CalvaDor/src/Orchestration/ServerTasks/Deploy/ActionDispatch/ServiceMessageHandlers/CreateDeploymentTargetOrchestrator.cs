/*
 * Creates or updates a deployment target when a deployment script emits one of the service
 * messages that a registered target type provider handles. Execute picks the provider by message
 * name and checks the environment, the accounts and the required message properties. It then
 * builds the endpoint, creates a new target or loads an existing one, and appends scoping taken
 * from the deployment variables. After validating the target and any endpoint certificates, it
 * stores the target with an audit event and a domain event, then runs a health check. Each
 * database step goes through its own UnitOfWorkExecutor call, so a target loaded in one unit of
 * work is saved in a later one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    /// <summary>
    /// SupportedMessageNames tells the dispatcher which action names this orchestrator accepts, and
    /// Execute processes one matching action from script output.
    /// </summary>
    public class CreateDeploymentTargetOrchestrator : DeploymentTargetServiceMessageOrchestratorBase, IActionCommandServiceMessageOrchestrator
    {
        readonly ILicenseChecker licenseChecker;
        /// <summary>
        /// Read through Value in CreateOrUpdateTarget and StoreTarget to get the current space id
        /// for new targets and their Created audit events.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly IValidator<DeploymentTarget> deploymentTargetValidator;
        /// <summary>
        /// Holds only the providers that define a create-target service message handler, so every
        /// other member can dereference that handler with the null-forgiving operator.
        /// </summary>
        readonly IReadOnlyCollection<IDeploymentTargetTypeProvider> deploymentTargetTypeProviders;
        readonly IRawEventStore eventStore;
        readonly ITenantScopingValidator tenantScopingValidator;
        readonly IEndpointService endpointService;
        readonly IIdAllocator idAllocator;
        readonly ISlugProvider<DeploymentTarget, string> slugProvider;

        /// <summary>
        /// Most dependencies go to the base class; the constructor also fixes the set of supported
        /// message names from the registry, once per instance.
        /// </summary>
        public CreateDeploymentTargetOrchestrator(
            IHealthCheckCore healthCheckCore,
            ILicenseChecker licenseChecker,
            IMachineService machineService,
            IMachineVariableCollector machineVariableCollector,
            Lazy<ISpecificSpacePartition> spacePartition,
            IRawEventStore eventStore,
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            IValidator<DeploymentTarget> deploymentTargetValidator,
            ITenantScopingValidator tenantScopingValidator,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IEndpointService endpointService,
            ITaskLogStack taskLogStack,
            IMachineHealthProviderFactory healthProviderFactory,
            IIdAllocator idAllocator,
            ISlugProvider<DeploymentTarget, string> slugProvider) : base(healthCheckCore, machineService, machineVariableCollector, taskLogFactory, unitOfWorkExecutor, taskLogStack, healthProviderFactory)
        {
            this.licenseChecker = licenseChecker;
            this.spacePartition = spacePartition;
            this.deploymentTargetValidator = deploymentTargetValidator;
            this.eventStore = eventStore;
            this.tenantScopingValidator = tenantScopingValidator;
            this.endpointService = endpointService;
            this.idAllocator = idAllocator;
            this.slugProvider = slugProvider;
            
            deploymentTargetTypeProviders = deploymentTargetTypeRegistry.GetAllTypeProviders()
                .Where(p => p.CreateTargetServiceMessageHandler != null)
                .ToList();
            
            var handlerMessageNames = deploymentTargetTypeProviders.Select(p => p.CreateTargetServiceMessageHandler!.ServiceMessageName).ToList();
            // Two providers with the same message name would leave GetProvider unable to pick one,
            // so construction fails. For example, names [a, b, a] give 2 distinct values against a
            // count of 3, and the constructor throws.
            if (handlerMessageNames.Distinct().Count() != handlerMessageNames.Count)
            {
                throw new ArgumentException("Multiple targets must not be created from a single service message.");
            }
            SupportedMessageNames = handlerMessageNames;
        }
        
        /// <summary>
        /// Holds the message names of the handler-bearing providers, one per provider, in registry
        /// order.
        /// </summary>
        public virtual IReadOnlyCollection<string> SupportedMessageNames { get; }

        protected virtual IDeploymentTargetTypeProvider? GetProvider(ScriptOutputAction action)
        {
            // Matching ignores case, so an action named CREATE-X finds a provider registered as
            // create-x. It returns null when nothing matches, and Execute then does nothing.
            return deploymentTargetTypeProviders.Where(p => action.Name.Equals(p.CreateTargetServiceMessageHandler!.ServiceMessageName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
        }

        /// <summary>
        /// Yields up to two candidates: first the octopusAccountIdOrName message property, then the
        /// Azure account id variable when that variable has a value. Each may be an id or a name,
        /// and both are looked up together.
        /// </summary>
        protected virtual IEnumerable<string> GetAccountsToValidate(ScriptOutputAction action, VariableDictionary variableDictionary, IDeploymentTargetTypeProvider provider)
        {
            if (action.Properties.TryGetValue("octopusAccountIdOrName", out var accountProperty))
                yield return accountProperty;

            if (variableDictionary.Get(SpecialVariables.Action.Azure.AccountId) is { } accountId)
                yield return accountId;
        }

        protected virtual string AuditMessage(IDeploymentTargetTypeProvider provider)
        {
            // The text is used as the prefix of the Created or Modified audit event written in
            // StoreTarget.
            return provider.CreateTargetServiceMessageHandler!.AuditEntryDescription;
        }

        protected virtual async Task<Endpoint> BuildEndpoint(ScriptOutputAction action, VariableDictionary variableDictionary, IDeploymentTargetTypeProvider provider,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // The provider's handler builds the endpoint from the message properties and the
            // variables. It receives lookup callbacks that run inside this unit of work, so every
            // id-or-name lookup it makes shares one query executor.
            return await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, Endpoint>(async (queryExecutor, _) =>
            {
                await Task.CompletedTask;
                // Each callback turns an id or name into a stored id, or into an account type for
                // the fourth one, and returns null when no record matches. The worker pool lookup
                // uses the variant of the filter that ignores empty input.
                return provider.CreateTargetServiceMessageHandler!.BuildEndpoint(
                    action.Properties,
                    variableDictionary,
                    accountIdOrName =>
                        queryExecutor.Query<SpaceAccount>().FilterByIdOrName(accountIdOrName).FirstOrDefault()?.Id,
                    certificateIdOrName =>
                        queryExecutor.Query<Certificate>().FilterByIdOrName(certificateIdOrName).Select(c => c.Id).FirstOrDefault(),
                    workerPoolIdOrName =>
                        queryExecutor.Query<WorkerPool>().FilterByIdOrNameWhereNotEmpty(workerPoolIdOrName).FirstOrDefault()?.Id,
                    accountIdOrName => 
                        queryExecutor.Query<SpaceAccount>().FilterByIdOrName(accountIdOrName).FirstOrDefault()?.Details.AccountType,
                    feedIdOrName =>
                        queryExecutor.Query<Feed>().FilterByIdOrName(feedIdOrName).FirstOrDefault()?.Id,
                    taskLog);
            },  cancellationToken, nameof(BuildEndpoint));
        }

        /// <summary>
        /// The order matters: validation runs before StoreTarget, so a rejected message writes
        /// nothing. The health check runs only after the target has been persisted.
        /// </summary>
        public async Task<ScriptOutputActionProcessResult> Execute(ScriptOutputAction action,
            Octopus.Variables.VariableCollection targetManifestVariables,
            UserId deployedByUserId,
            Core.ExecutionsV2.Connectivity.DeploymentConnectivityPolicy executionConnectivityPolicy,
            string manifestVariableSetId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var provider = GetProvider(action);
            if (provider == null)
            {
                // An action whose name no provider handles gives an empty result with no target
                // added and no health check.
                return new ScriptOutputActionProcessResult();
            }
            // From here the manifest variables are read as a dictionary. The same dictionary
            // supplies the environment, tenant and project ids for validation, scoping and the
            // health check.
            var variableDictionary = targetManifestVariables.ToDictionary();

            LogScriptOutputAction(action, nameof(CreateDeploymentTargetOrchestrator), taskLog);
            // Done before any account, endpoint or database work, so an environment that does not
            // allow dynamic infrastructure is rejected first.
            await ValidateEnvironmentSupportsDynamicInfrastructure(variableDictionary, cancellationToken);

            // Providers that declare no supported account types skip account validation entirely.
            if (provider.SupportedAccountTypes.Any())
            {
                await ValidateAccount(action, variableDictionary, provider, cancellationToken);
            }
            
            // Requires non-empty name and octopusRoles properties. Any failures are passed to
            // ActionNotValid with one message per missing property.
            var messageValidation = ValidateMessageForTarget(action);
            if (!messageValidation.IsValid)
            {
                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, messageValidation.Messages);
            }
            
            // isNewTarget decides later whether StoreTarget inserts the target or updates it.
            var (target, isNewTarget) = await CreateOrUpdateTarget(action, variableDictionary, provider, taskLog, cancellationToken);

            // Scoping is applied before validation, so the validator sees the final environments,
            // roles, tenants and projects.
            ApplyScopingToTarget(target, action, variableDictionary);

            // Error messages from the FluentValidation result are passed to ActionNotValid under
            // the action's name.
            var targetValidationResult = await deploymentTargetValidator.ValidateAsync(target, cancellationToken);
            if (!targetValidationResult.IsValid)
            {
                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, targetValidationResult.Errors.Select(e => e.ErrorMessage));
            }


            // Only endpoint kinds that carry server or client certificate references are checked,
            // and each set is validated on its own.
            if (endpointService.TryGetServerCertificates(target.Endpoint, out var serverCertThumbprints))
            {
                await ValidateCertificates(serverCertThumbprints, action, variableDictionary, cancellationToken);
            }

            if (endpointService.TryGetClientCertificates(target.Endpoint, out var clientCertThumbprints))
            {
                await ValidateCertificates(clientCertThumbprints, action, variableDictionary, cancellationToken);
            }

            await StoreTarget(target, AuditMessage(provider), deployedByUserId, isNewTarget, cancellationToken);

            // Run a health check on the new target so errors in communication can be found early
            var environmentIds = new[] {variableDictionary[SpecialVariables.Environment.Id]};
            // The tenant id is read even for untenanted deployments, so whatever value the
            // variable holds, including none, is passed to the health check.
            var tenantIds = new[] {variableDictionary[SpecialVariables.Deployment.Tenant.Id]};
            var result = await RunHealthCheck(target, targetManifestVariables, environmentIds, tenantIds, taskLog, executionConnectivityPolicy, manifestVariableSetId, new HealthResultCollator(), cancellationToken);
            // The target id is recorded whether the target was newly inserted or updated in place.
            result.TargetIdsAdded.Add(target.Id);
            return result;
        }

        /// <summary>
        /// Both properties must be present with a value. If both are missing, the result carries
        /// two messages: Name is missing and Role is missing.
        /// </summary>
        ServiceMessageValidationResult ValidateMessageForTarget(ScriptOutputAction action)
        {
            var hasName = action.ContainsPropertyWithValue("name");
            var hasRole = action.ContainsPropertyWithValue("octopusRoles");
            if (!(hasName && hasRole))
            {
                var messages = new List<string>();
                if (!hasName)
                {
                    messages.Add("Name is missing");
                }
                if (!hasRole)
                {
                    messages.Add("Role is missing");
                }
                return ServiceMessageValidationResult.Invalid(messages);
            }

            return ServiceMessageValidationResult.Valid;
        }

        static bool IsAvailableInEnvironment(ILimitedToEnvironment resource, VariableDictionary variableDictionary)
        {
            // An empty or null environment list means the resource is unrestricted. Otherwise it
            // must list either the deployment's environment or that environment's parent. For
            // example, an account scoped to [Environments-2] passes when the parent environment
            // variable is Environments-2, even if the environment id is Environments-5.
            return resource.EnvironmentIds.IsNullOrEmpty() ||
                resource.EnvironmentIds.Contains(variableDictionary[SpecialVariables.Environment.Id].ToDeploymentEnvironmentId()) ||
                resource.EnvironmentIds.Contains(variableDictionary[SpecialVariables.Environment.ParentEnvironmentId].ToDeploymentEnvironmentId());
        }

        /// <summary>
        /// Checks each stored account matching a candidate id or name for type, environment and
        /// tenant scope. Candidates that match nothing are not reported here.
        /// </summary>
        async Task ValidateAccount(ScriptOutputAction action, VariableDictionary variableDictionary, IDeploymentTargetTypeProvider provider, CancellationToken cancellationToken)
        {
            var accountIdOrNames = GetAccountsToValidate(action, variableDictionary, provider).ToArray();
            // Every account matching any candidate is validated, since the endpoint builder may
            // use either of them.
            var accounts = await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, List<SpaceAccount>>(async (queryExecutor, ct) =>
                    await queryExecutor.Query<SpaceAccount>().FilterByIdOrName(accountIdOrNames).ToListAsync(ct)
                , cancellationToken, nameof(ValidateAccount));

            foreach (var account in accounts)
            {
                if (account is null)
                {
                    continue;
                }

                // A wrong account type throws a plain exception, with the provider's allowed type
                // values joined by commas, before any scoping check runs.
                if (!provider.SupportedAccountTypes.Contains(account.Details.AccountType))
                {
                    throw new Exception($"{action.Name} is only able to use the following accounts: {string.Join(", ", provider.SupportedAccountTypes.Select(x => x.Value))}");
                }

                var isEnvironmentScopeValid = IsAvailableInEnvironment(account, variableDictionary);
                // Tenant scoping is checked against a read-only copy of the variables and returns
                // the reasons for any failure.
                var (isTenantScopeValid, tenantScopeFailureReasons) = await tenantScopingValidator.IsAvailableToTenant(account, new ImmutableVariableDictionary(variableDictionary), account.Name, account.Id, cancellationToken);

                // An account that passes both scopes is accepted, and the loop moves on to the
                // next one.
                if (isEnvironmentScopeValid && isTenantScopeValid)
                {
                    continue;
                }

                // Tenant failure reasons come first, followed by the environment message when the
                // environment check also failed.
                var messages = new List<string>(tenantScopeFailureReasons);

                if (!isEnvironmentScopeValid)
                {
                    messages.Add($"Account {account.Name} is not available in this environment");
                }

                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, messages);
            }
        }

        /// <summary>
        /// Certificate references that are null, empty or whitespace are dropped before the lookup.
        /// References that match no stored certificate are not checked further.
        /// </summary>
        async Task ValidateCertificates(IEnumerable<string> certificateIds, ScriptOutputAction action, VariableDictionary variableDictionary, CancellationToken cancellationToken)
        {
            var certificates = await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, List<Certificate>>(async (queryExecutor, ct) =>
                await queryExecutor.Query<Certificate>().FilterByIdOrName(certificateIds.Where(i => !string.IsNullOrWhiteSpace(i)).ToArray()).ToListAsync(cancellationToken), cancellationToken, nameof(ValidateCertificates));

            foreach (var certificate in certificates)
            {
                if (certificate is null)
                {
                    continue;
                }

                var isEnvironmentScopeValid = IsAvailableInEnvironment(certificate, variableDictionary);
                var (isTenantScopeValid, tenantScopeFailureReasons) = await tenantScopingValidator.IsAvailableToTenant(certificate, new ImmutableVariableDictionary(variableDictionary), certificate.Name, certificate.Id, cancellationToken);

                // Unlike ValidateAccount there is no type check here; only environment and tenant
                // scope decide the outcome.
                if (!isEnvironmentScopeValid || !isTenantScopeValid)
                {
                    var messages = new List<string>(tenantScopeFailureReasons);
                    if (!isEnvironmentScopeValid)
                    {
                        messages.Add($"Certificate {certificate.Name} is not available in this environment");
                    }

                    ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, messages);
                }
            }
        }

        /// <summary>
        /// Adds scoping to whatever the target already has; nothing is removed. On an updated
        /// target the existing environments, roles, tenants and projects stay, and the deployment's
        /// values are appended.
        /// </summary>
        void ApplyScopingToTarget(DeploymentTarget target, ScriptOutputAction action, VariableDictionary variables)
        {
            // Each id is converted from its variable, and the steps below treat a null result as
            // absent.
            var environmentId = variables[SpecialVariables.Environment.Id].ToDeploymentEnvironmentId();
            var tenantId = variables[SpecialVariables.Deployment.Tenant.Id].ToTenantId();
            var projectId = variables[SpecialVariables.Project.Id].ToProjectId();

            if (environmentId is not null)
            {
                // The deployment's environment is appended to the current list, so a target
                // created in Environments-1 ends with [Environments-1].
                target.ChangeEnvironmentIds(target.EnvironmentIds.Append(environmentId).ToList());
            }

            if (action.ContainsPropertyWithValue("octopusRoles"))
            {
                // Roles parsed from octopusRoles are appended after the target's existing roles.
                var parsedRoles = target.Roles.Concat(action.GetStrings("octopusRoles")).ToList();
                target.ChangeRoles(parsedRoles);
            }

            var hasParticipation = action.Properties.TryGetValue("tenantedDeploymentParticipation", out var tenantedDeploymentParticipationString);
            // Parsing ignores case, so tenanted and Tenanted both give the same mode. A missing
            // property leaves the string null, and parsing then fails.
            var isParticipationParsed = Enum.TryParse<TenantedDeploymentMode>(tenantedDeploymentParticipationString, true, out var participation);
            if (isParticipationParsed)
            {
                target.ChangeTenantedDeploymentParticipation(hasParticipation ? participation : TenantedDeploymentMode.TenantedOrUntenanted);
            }

            // Without this a tenant would be attached while the participation mode stayed
            // unchanged, so TenantedOrUntenanted is set whenever no mode was parsed from the
            // message.
            if (tenantId is not null)
            {
                if (!isParticipationParsed)
                {
                    target.ChangeTenantedDeploymentParticipation(TenantedDeploymentMode.TenantedOrUntenanted);
                }
                target.ChangeTenantIds(target.TenantIds.Append(tenantId).ToList());
            }

            // The project is appended the same way, so the target is linked to the project whose
            // deployment created it.
            if (projectId is not null)
            {
                target.ChangeProjectIds(target.ProjectIds.Append(projectId).ToList());
            }
        }

        /// <summary>
        /// Runs in a single unit of work so that the save, the audit event and the published event
        /// use the same query executor and context.
        /// </summary>
        async Task StoreTarget(DeploymentTarget target, string auditEntryDescription, UserId userId, bool isNewTarget, CancellationToken cancellationToken)
        {
            await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<User, UserId>, IMediator, IDomainEventBroker, IOctopusDbContextProvider>(async (queryExecutor, userStore, mediator, domainEventBroker, dbContextProvider, ct) =>
                {
                    // The system user is not loaded from the user store, and any other id is
                    // fetched to use as performer.
                    var performedBy = userId == User.SystemUserId ? User.SystemUser : await userStore.GetAsync(userId, cancellationToken);
                    // New targets are inserted and audited as created in the space taken from the
                    // partition. Existing targets are audited as modified using the target's own
                    // space id.
                    if (isNewTarget)
                    {
                        await queryExecutor.InsertAsync(target, ct);
                        await eventStore.StoreAsync(queryExecutor,
                            Event.Build(EventCategory.Created, spacePartition.Value.GetSpaceId())
                                .Append(auditEntryDescription + " ")
                                .AppendReference(target.Name, target.Id)
                                .Append(" was created")
                                .ForModel(target), ct);
                        
                        // Records which user created the target, and is published through the
                        // mediator.
                        var machinesCreatedEvent = new DeploymentTargetsCreatedEvent(new[] { target.Id }, performedBy.Id);

                        await mediator.Publish(machinesCreatedEvent, cancellationToken);
                    }
                    else
                    {
                        var dbContext = await dbContextProvider.GetAsync(ct);
                        // The existing target was loaded in an earlier unit of work, so this
                        // context is not tracking it. Setting the entry state to Modified attaches
                        // it and marks its properties for update before Update runs.
                        dbContext.Entry(target).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                        queryExecutor.Update(target);
                        await eventStore.StoreAsync(queryExecutor,
                            Event.Build(EventCategory.Modified, target.SpaceId)
                                .Append(auditEntryDescription + " ")
                                .AppendReference(target.Name, target.Id)
                                .Append(" was updated")
                                .ForModel(target), ct);

                        // Updates publish a machine-modified domain event through the broker
                        // instead of the mediator.
                        var machineModifiedEvent = new MachineModifiedDomainEvent(target);
                        await domainEventBroker.Publish(machineModifiedEvent, cancellationToken);
                    }
                }, cancellationToken, nameof(StoreTarget));
        }

        /// <summary>
        /// Returns the target together with a flag that is true only when a new target was built.
        /// </summary>
        async Task<(DeploymentTarget target, bool isNewTarget)> CreateOrUpdateTarget(ScriptOutputAction action, VariableDictionary variableDictionary, IDeploymentTargetTypeProvider provider, ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // The endpoint is built first on both paths, so its lookups and checks run even when
            // an existing target will be reused.
            var endpoint = await BuildEndpoint(action, variableDictionary, provider, taskLog, cancellationToken);
            // Updating happens only when updateIfExisting parses as true and a target with that id
            // or name exists. In every other case a new target is built.
            if (ShouldUpdateExisting(action))
            {
                // The name property serves as an id or a name, so a message naming an existing
                // target's id also matches it.
                var machineIdOrNames = new[] { action.Properties["name"] };
                var existingTarget = await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, DeploymentTarget>(async (queryExecutor, ct) =>
                    await queryExecutor.Query<DeploymentTarget>().FilterByIdOrName(machineIdOrNames).FirstOrDefaultAsync(ct), cancellationToken, nameof(CreateOrUpdateTarget));
                if (existingTarget != null)
                {
                    // A match of a different target type is logged and rejected instead of having
                    // its endpoint replaced.
                    ValidateTargetIsType(existingTarget, provider.DeploymentTargetType, taskLog);
                    existingTarget.ChangeEndpoint(endpoint);
                    existingTarget.ChangeIsDynamic(IsDynamic(action));
                    // IsCreatedByScript is set to the inverse of IsDynamic, so an isDynamic=true
                    // update leaves the target dynamic and not marked as created by script.
                    existingTarget.ChangeIsCreatedByScript(!existingTarget.IsDynamic);
                    return (existingTarget, false);
                }
            }

            // Gets the default policy id, which may be null when no machine policy is marked
            // default.
            var machinePolicyId = await GetDefaultMachinePolicyId(cancellationToken);
            // A fresh id is allocated only on the create path, after the existing-target lookup
            // has missed.
            var id = await idAllocator.AllocateIdAsync<DeploymentTarget, string>(cancellationToken);
            return
            (
                await BuildTarget(spacePartition.Value.GetSpaceId(), id.ToMachineId(), action.Properties["name"], endpoint, machinePolicyId, IsDynamic(action),
                    cancellationToken),
                true
            );
        }

        async Task<string> GetDefaultMachinePolicyId(CancellationToken cancellationToken)
        {
            // Takes the first policy flagged IsDefault and returns its id, or null when there is
            // none.
            return
                await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, string>(async (queryExecutor, ct) =>
                    (await queryExecutor.Query<Core.Model.Policies.MachinePolicy>().Where(x => x.IsDefault).FirstOrDefaultAsync(ct))?.Id, cancellationToken, nameof(GetDefaultMachinePolicyId));
        }
        
        async Task<DeploymentTarget> BuildTarget(SpaceId spaceId, MachineId machineId, string name, Endpoint endpoint, string machinePolicyId, bool isDynamic, CancellationToken cancellationToken)
        {
            // Asks the license checker whether adding one more target of the endpoint's type fits
            // the license, and throws before any slug or object is created if it does not.
            if (!licenseChecker.CanSafelyAddMachines(endpoint.DeploymentTargetType, 1))
            {
                throw new Exception("You cannot create another target. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
            }

            // The slug is derived from the name within the space's scope for deployment targets.
            var slug = await slugProvider.DeriveSlugFromName(name, SlugScoping.ForSpace<DeploymentTarget>(spaceId), cancellationToken);
            var target = new DeploymentTarget(spaceId, machineId, name, slug, endpoint);
            // The policy id is set as given, including null when GetDefaultMachinePolicyId found
            // no default.
            target.ChangeMachinePolicy(machinePolicyId);
            target.ChangeIsDynamic(isDynamic);
            return target;
        }

        /// <summary>
        /// Compares the stored endpoint's target type with the provider's type, and writes the
        /// error to the task log before throwing.
        /// </summary>
        void ValidateTargetIsType(DeploymentTarget deploymentTarget, DeploymentTargetType deploymentTargetType, ITaskLog taskLog)
        {
            if (deploymentTarget.Endpoint.DeploymentTargetType != deploymentTargetType)
            {
                var message = $"Target {deploymentTarget.Name} must be of type {deploymentTargetType.DisplayName}";
                taskLog.Error(message);
                throw new Exception(message);
            }
        }
        
        /// <summary>
        /// Only a value bool.TryParse accepts as true enables updating. True and true both work,
        /// but yes, 1 or a missing property give false.
        /// </summary>
        bool ShouldUpdateExisting(ScriptOutputAction action)
        {
            var updateIfExisting = false;
            if (action.Properties.TryGetValue("updateIfExisting", out var str))
            {
                bool.TryParse(str, out updateIfExisting);
            }
            return updateIfExisting;
        }
        
        /// <summary>
        /// Parsed like updateIfExisting: a missing or unparsable isDynamic property means the
        /// target is not dynamic.
        /// </summary>
        bool IsDynamic(ScriptOutputAction action)
        {
            var isDynamic = false;
            if (action.Properties.TryGetValue("isDynamic", out var str))
            {
                bool.TryParse(str, out isDynamic);
            }
            return isDynamic;
        }
    }
}
