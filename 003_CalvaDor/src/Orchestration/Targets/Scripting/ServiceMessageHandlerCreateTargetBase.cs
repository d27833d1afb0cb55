/*
 * Turns a script's create-target service message into a deployment target. When updateIfExisting
 * is true, CreateOrUpdateTarget first looks up an existing target by the message's name, checks
 * its communication style and rebuilds its endpoint. Otherwise it builds a fresh endpoint and a
 * new target in the current space, using that space's default machine policy. Subclasses supply
 * the communication style and build the endpoint from the action and the deployment's variables.
 * Account and certificate checks confirm the chosen resource is scoped to the deployment's
 * environment and tenant, and raise one error naming each failed scope.
 */
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Spaces;
using Octopus.Core.Variables;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using Octopus.Shared.Util;
using Octostache;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public abstract class ServiceMessageHandlerCreateTargetBase : ServiceMessageHandlerTargetBase
    {
        /// <summary>
        /// Supplies the space id for new targets and for the default machine policy lookup.
        /// </summary>
        private readonly ISpecificSpacePartition spacePartition;

        public ServiceMessageHandlerCreateTargetBase(
            ILog logger,
            IOctopusRelationalStore store, 
            IEventStore eventStore, 
            IHealthCheckCore healthCheckCore,
            IHealthCheckService healthCheckService, 
            IMachineVariableCollector machineVariableCollector,
            IMachineService machineService,
            ISpecificSpacePartition spacePartition) : base(
            logger,
            store,
            eventStore,
            healthCheckCore,
            healthCheckService,
            machineVariableCollector,
            machineService)
        {
            this.spacePartition = spacePartition;
        }
        
        /// <summary>
        /// Passed to ValidateTargetIsType when an existing target is found by name.
        /// </summary>
        protected abstract CommunicationStyle CommunicationStyle { get; }
        
        protected DeploymentTarget CreateOrUpdateTarget(ScriptOutputAction action, VariableDictionary variableDictionary)
        {
            DeploymentTarget target = null;
            if (CanUpdateExisting(action))
            {
                // The name goes through the id-or-name lookup, so a value that happens to be a
                // target id also resolves. Only the first match is used.
                target = GetMachines(action.Properties["name"]).FirstOrDefault();
                if (target != null)
                {
                    ValidateTargetIsType(target, CommunicationStyle);
                    UpdateTarget(target, action, variableDictionary);
                }
            }

            // Reached when updating was not requested or no target matched. So
            // updateIfExisting=true with an unknown name still creates a new target.
            if (target == null)
            {
                var endpoint = BuildEndpoint(action, variableDictionary);
                // May be null when the space has no policy flagged as default.
                var defaultMachinePolicyId = GetDefaultMachinePolicyId(spacePartition.GetSpaceId<DeploymentTarget>());
                
                target = BuildTarget(
                    spacePartition.GetSpaceId<DeploymentTarget>(), 
                    action.Properties["name"],
                    endpoint,
                    defaultMachinePolicyId);
            }

            return target;
        }

        private string GetDefaultMachinePolicyId(string getSpaceId)
        {
            using var transaction = store.BeginTransaction(context: "ServiceMessageHandlerCreateTargetBase.GetDefaultMachinePolicyId");
            
            // Filters to the default flag within the given space. When none exists, the method
            // returns null; when several exist, the first in list order wins.
            var machinePolicies = transaction.Query<MachinePolicy>().Where(x => x.IsDefault && x.SpaceId == getSpaceId).ToList();
            var defaultMachinePolicy = machinePolicies.FirstOrDefault();

            return defaultMachinePolicy?.Id;
        }
        
        protected abstract Endpoint BuildEndpoint(ScriptOutputAction action, VariableDictionary variableDictionary);

        /// <summary>
        /// The default replaces only the endpoint. Every other field of the loaded target stays as
        /// it was unless an override changes it.
        /// </summary>
        protected virtual void UpdateTarget(DeploymentTarget deploymentTarget, ScriptOutputAction action, VariableDictionary variableDictionary)
        {
            var endpoint = BuildEndpoint(action, variableDictionary);
            deploymentTarget.Endpoint = endpoint;
        }

        protected virtual string ValidateAccount(
            ScriptOutputAction action,
            VariableDictionary variableDictionary,
            Account account,
            CommunicationStyle communicationStyle)
        {
            // Rejects a missing account, or one whose type is not among the types the
            // communication style allows. The message lists the allowed types.
            if (account == null || !communicationStyle.GetAccountTypes().Contains(account.AccountType))
            {
                throw new System.Exception($"{action.Name} is only able to use the following accounts: {communicationStyle.AccountTypesDescription()}");
            }

            var isAccountAvailableInEnvironment = IsAvailableInEnvironment(account, variableDictionary);
            var isAccountAvailableToTenant = IsAvailableToTenant(account, variableDictionary);

            // Both scope checks run before throwing, so when the account fails on environment and
            // tenant alike, the single error names both.
            if (!isAccountAvailableInEnvironment || !isAccountAvailableToTenant)
            {
                var errors = new List<string>();

                if (!isAccountAvailableInEnvironment)
                    errors.Add($"Account {account.Name} is not available in this environment");
                
                if (!isAccountAvailableToTenant)
                    errors.Add($"Account {account.Name} is not available for this tenant");
                
                ActionNotValid(action, errors);
            }

            return account.Id;
        }

        protected virtual string ValidateCertificate(
            ScriptOutputAction action, 
            VariableDictionary variableDictionary, 
            Core.Model.Certificate certificate)
        {
            var isCertificateAvailableInEnvironment = IsAvailableInEnvironment(certificate, variableDictionary);
            var isCertificateAvailableToTenant = IsAvailableToTenant(certificate, variableDictionary);
            
            // Uses the same scope rules as ValidateAccount, again collecting every failure into
            // one error.
            if (!isCertificateAvailableInEnvironment || !isCertificateAvailableToTenant)
            {
                var errors = new List<string>();

                if (!isCertificateAvailableInEnvironment)
                    errors.Add($"Certificate {certificate.Name} is not available in this environment");
                
                if (!isCertificateAvailableToTenant)
                    errors.Add($"Certificate {certificate.Name} is not available for this tenant");
                
                ActionNotValid(action, errors);
            }
            
            return certificate.Id;
        }
        
        /// <summary>
        /// A resource with no environment list is available everywhere. Otherwise the deployment's
        /// environment id variable must appear in the list.
        /// </summary>
        protected bool IsAvailableInEnvironment(ILimitedToEnvironment resource, VariableDictionary variableDictionary)
        {
            return resource.EnvironmentIds.IsNullOrEmpty() || 
                resource.EnvironmentIds.Contains(variableDictionary[SpecialVariables.Environment.Id]);
        }

        protected bool IsAvailableToTenant(IParticipateInTenantedDeployments resource, VariableDictionary variableDictionary)
        {
            // A resource with no tenant list is available to all. Otherwise the deployment's
            // tenant id variable must be non-empty and listed, so an untenanted deployment fails
            // for any tenant-restricted resource.
            return resource.TenantIds.IsNullOrEmpty() || 
                variableDictionary[SpecialVariables.Deployment.Tenant.Id].Map(tenantId => !string.IsNullOrEmpty(tenantId) && resource.TenantIds.Contains(tenantId));
        }
    }
}
