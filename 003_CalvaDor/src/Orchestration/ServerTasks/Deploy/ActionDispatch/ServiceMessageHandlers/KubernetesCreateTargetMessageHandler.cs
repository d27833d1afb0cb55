/*
 * Turns a create-kubernetestarget service message from a running script into a stored Kubernetes
 * deployment target, then health-checks it. HandleServiceMessage validates the message, resolves
 * the client certificate, cluster certificate, account, default worker pool and TLS flag into
 * instance fields, then calls the base CreateOrUpdateTarget and scoping helpers, saves the target
 * with an event, and runs a health check for the current environment and tenant.
 * BuildKubernetesEndpoint reads those fields, so they must be set before any endpoint is built.
 * Which message properties are required, and which authentication the endpoint gets, both depend
 * on the type of the referenced account.
 */
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.Targets.Scripting;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    /// <summary>
    /// Handles creating new Kubernetes target during deployment, run books etc.
    /// </summary>
    internal class KubernetesCreateTargetMessageHandler : ServiceMessageHandlerCreateTargetBase, IHandleServiceMessages
    {
        /// <summary>
        /// These hold the results of the Validate calls in HandleServiceMessage so
        /// BuildKubernetesEndpoint can read them without extra parameters; each handled message
        /// overwrites all five.
        /// </summary>
        private string accountId;
        private string clientCertificateId;
        private string serverCertificateId;
        private string skipTlsVerification;
        private string defaultWorkerPool;

        public KubernetesCreateTargetMessageHandler(
            ILog logger,
            IOctopusRelationalStore store,
            IEventStore eventStore,
            IHealthCheckCore healthCheckCore,
            IHealthCheckService healthCheckService,
            IMachineVariableCollector machineVariableCollector,
            IMachineService machineService,
            ISpecificSpacePartition spacePartition)
            : base(logger, store, eventStore, healthCheckCore, healthCheckService, machineVariableCollector, machineService, spacePartition)
        {
        }

        public override string ServiceMessageType => "create-kubernetestarget";

        public void HandleServiceMessage(ScriptOutputAction action, VariableCollection variables, ITaskContext taskContext, ActionCommand command)
        {
            // Converted once and shared by every validation, scoping and health-check step below.
            var variableDictionary = variables.ToDictionary();


            LogScriptOutputAction(action, nameof(KubernetesCreateTargetMessageHandler));
            // The environment is checked first, and ValidateServiceMessage runs before the
            // certificate, account and worker pool lookups that depend on the same properties.
            ValidateEnvironmentSupportsDynamicInfrastructure(variableDictionary);

            ValidateServiceMessage(action, variableDictionary);

            // All five must be set before CreateOrUpdateTarget because the endpoint reads these
            // fields; a reference that matches nothing leaves its field null, except
            // skipTlsVerification, which is always "True" or "False".
            clientCertificateId = ValidateClientCertificate(action, variableDictionary);
            serverCertificateId = ValidateServerCertificate(action, variableDictionary);
            accountId = ValidateAccount(action, variableDictionary);
            defaultWorkerPool = ValidateDefaultWorkerPool(action);
            skipTlsVerification = ValidateSkipTlsVerification(action);

            var target = CreateOrUpdateTarget(action, variableDictionary);
            // Scoping is applied to the target object before StoreKubernetesTarget, so the saved
            // record carries it.
            ApplyScopingToTarget(target, action, variableDictionary);

            StoreKubernetesTarget(target);

            // The health check is limited to the running deployment's environment id and tenant
            // id, each passed as a one-element array.
            RunHealthCheck(target, variables, new[] {variableDictionary[SpecialVariables.Environment.Id]}, new[] {variableDictionary[SpecialVariables.Deployment.Tenant.Id]}, taskContext, command);
        }

        protected override CommunicationStyle CommunicationStyle => CommunicationStyle.Kubernetes;

        /// <summary>
        /// Delegates to BuildKubernetesEndpoint; the variable dictionary is passed along but not
        /// read there.
        /// </summary>
        protected override Endpoint BuildEndpoint(ScriptOutputAction action,
            VariableDictionary variableDictionary)
        {
            return BuildKubernetesEndpoint(action, variableDictionary);
        }

        /// <summary>
        /// Saves the target and its event in one transaction; an empty Id means the target has
        /// never been stored, so it is inserted, otherwise the existing record is updated.
        /// </summary>
        private void StoreKubernetesTarget(DeploymentTarget deploymentTarget)
        {
            using (var transaction = store.BeginTransaction(name: "KubernetesCreateTargetMessageHandler.StoreKubernetesTarget"))
            {
                if (string.IsNullOrEmpty(deploymentTarget.Id))
                {
                    transaction.Insert(deploymentTarget);

                    eventStore.Store(transaction, Event.Build(EventCategory.MachineCreated, deploymentTarget.SpaceId).Append("Kubernetes Target ")
                        .AppendReference(deploymentTarget.Name, deploymentTarget.Id)
                        .Append(" was created"), deploymentTarget);
                }
                else
                {
                    transaction.Update(deploymentTarget);
                    eventStore.Store(transaction, Event.Build(EventCategory.MachineCreated, deploymentTarget.SpaceId).Append("Kubernetes Target ")
                        .AppendReference(deploymentTarget.Name, deploymentTarget.Id)
                        .Append(" was updated"), deploymentTarget);
                }

                // Commit comes after both the target write and the event, so the two are committed
                // together.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Starts the endpoint from the message's namespace and clusterUrl plus the resolved
        /// fields. An account takes precedence over a client certificate: if both are given only
        /// the account is used, and if neither resolved the endpoint is returned with no
        /// Authentication set.
        /// </summary>
        private Endpoint BuildKubernetesEndpoint(
            ScriptOutputAction action,
            VariableDictionary _)
        {
            var kubernetesEndpoint = new KubernetesEndpoint()
            {
                Namespace = action.Properties["namespace"],
                SkipTlsVerification = skipTlsVerification,
                DefaultWorkerPoolId = defaultWorkerPool,
                ClusterCertificate = serverCertificateId,
                ClusterUrl = action.Properties["clusterUrl"]
            };

            if (!string.IsNullOrWhiteSpace(accountId)) 
            {
                using (var transaction = store.BeginTransaction())
                {
                    // The account id was already resolved by ValidateAccount; only its type is
                    // needed here to choose the authentication kind.
                    var accountType = transaction.LoadRequired<Account>(accountId).AccountType;

                    switch (accountType)
                    {
                        // Azure clusters are addressed by cluster name and resource group, so the
                        // URL and cluster certificate are cleared; for example a message with
                        // account, clusterName, clusterResourceGroup and clusterUrl still yields
                        // an endpoint whose ClusterUrl is null.
                        case AccountType.AzureServicePrincipal:
                            kubernetesEndpoint.Authentication = new KubernetesAzureAuthentication()
                            {
                                AccountId = accountId,
                                ClusterName = action.Properties["clusterName"],
                                ClusterResourceGroup = action.Properties["clusterResourceGroup"]
                            };
                            kubernetesEndpoint.ClusterUrl = null;
                            kubernetesEndpoint.ClusterCertificate = null;
                            break;
                        // AWS keeps the cluster URL and cluster certificate and adds the cluster
                        // name.
                        case AccountType.AmazonWebServicesAccount:
                            kubernetesEndpoint.Authentication = new KubernetesAwsAuthentication()
                            {
                                AccountId = accountId,
                                ClusterName = action.Properties["clusterName"]
                            };
                            break;
                        // Any other account type authenticates with the account id alone.
                        default:
                            kubernetesEndpoint.Authentication = new KubernetesStandardAccountAuthentication()
                            {
                                AccountId = accountId,
                            };
                            break;
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(clientCertificateId)) 
            {
                kubernetesEndpoint.Authentication = new KubernetesCertificateAuthentication()
                {
                    ClientCertificate = clientCertificateId
                };
            }

            return kubernetesEndpoint;
        }

        /// <summary>
        /// Combines the base target checks with Kubernetes rules that depend on the account type,
        /// and reports every failed rule together through ActionNotValid.
        /// </summary>
        private void ValidateServiceMessage(ScriptOutputAction action, VariableDictionary variableDictionary)
        {
            var (failures, errors) = ValidateMessageForTarget(action);
            // The base may hand back null errors; a fresh list lets the Add calls below work.
            errors = errors ?? new List<string>();

            // Looked up once and shared by the four rule checks; null when no account is found for
            // the message's account property.
            var accountType = GetAccountType(action);
            var validUrl = CLusterUrlIsValid(action, accountType);
            var isAccountOrCertValid = AccountOrCertIsValid(action, accountType);
            var includesClusterName = IncludesClusterName(action, accountType);
            var includesResourceGroupName = IncludesResourceGroupName(action, accountType);

            // The result is true only when the base checks and all four rules pass. Example: an
            // Azure account with clusterName but no clusterResourceGroup makes it false and adds
            // only the resource group message to the base errors.
            failures = failures && isAccountOrCertValid && validUrl && includesClusterName && includesResourceGroupName;

            if (!failures)
            {
                if (!isAccountOrCertValid) errors.Add("Account ID or name and client certificate ID or name is missing");
                if (!validUrl) errors.Add("Kubernetes cluster URL is missing");
                if (!includesClusterName) errors.Add("Kubernetes cluster name is missing");
                if (!includesResourceGroupName) errors.Add("Kubernetes cluster resource group is missing");

                ActionNotValid(action, errors);
            }
        }

        /// <summary>
        /// The URL may be left out only for Azure accounts, whose endpoint clears it anyway; for
        /// any other type, including a null type, clusterUrl must have a value.
        /// </summary>
        private bool CLusterUrlIsValid(ScriptOutputAction action, AccountType? accountType) 
        {
            return accountType == AccountType.AzureServicePrincipal || ContainsPropertyWithValue(action, "clusterUrl");
        }

        /// <summary>
        /// Returns the type of the first account GetAccounts finds for the account property, or
        /// null when the property is absent or nothing is found.
        /// </summary>
        private AccountType? GetAccountType(ScriptOutputAction action) 
        {
            var serviceMessageAccountIdOrName = action.Properties.TryGetValue("account", out var value) ? value : null;
            return GetAccounts(serviceMessageAccountIdOrName).FirstOrDefault()?.AccountType;
        }
        
        /// <summary>
        /// Only Azure accounts require clusterResourceGroup; every other case, including a null
        /// type, passes.
        /// </summary>
        private bool IncludesResourceGroupName(ScriptOutputAction action, AccountType? accountType)
        {
            return accountType != AccountType.AzureServicePrincipal || ContainsPropertyWithValue(action, "clusterResourceGroup");
        }

        /// <summary>
        /// Azure and AWS both address the cluster by name; other types and a null type pass without
        /// it.
        /// </summary>
        private bool IncludesClusterName(ScriptOutputAction action, AccountType? accountType) 
        {
            if (accountType == AccountType.AzureServicePrincipal 
                || accountType == AccountType.AmazonWebServicesAccount)
            {
                return ContainsPropertyWithValue(action, "clusterName");
            }

            return true;
        }

        /// <summary>
        /// An Azure account satisfies this on its own; otherwise the message needs a
        /// clientCertificate or account property with a value. Only presence is checked here, so an
        /// account reference that matches nothing still passes this rule with a null account type.
        /// </summary>
        private bool AccountOrCertIsValid(
            ScriptOutputAction action,
            AccountType? accountType)
        {
            return accountType == AccountType.AzureServicePrincipal
                || ContainsPropertyWithValue(action, "clientCertificate")
                || ContainsPropertyWithValue(action, "account");
        }

        /// <summary>
        /// Passes the first account matching the account property to the base ValidateAccount for
        /// the Kubernetes communication style and returns its result, or null when nothing matches.
        /// </summary>
        private string ValidateAccount(ScriptOutputAction action, VariableDictionary variableDictionary)
        {
            var serviceMessageAccountIdOrName = action.Properties.TryGetValue("account", out var value) ? value : null;
            return GetAccounts(serviceMessageAccountIdOrName)
                .FirstOrDefault()
                ?.Map(account => ValidateAccount(action, variableDictionary, account, CommunicationStyle.Kubernetes));
        }

        /// <summary>
        /// Resolves the clientCertificate property to the first matching certificate and returns
        /// the base ValidateCertificate result; null means no client certificate authentication.
        /// </summary>
        private string ValidateClientCertificate(
            ScriptOutputAction action,
            VariableDictionary variableDictionary)
        {
            var certOut = action.Properties.TryGetValue("clientCertificate", out var value) ? value : null;
            return GetCertificates(certOut).FirstOrDefault()
                ?.Map(certificate => ValidateCertificate(action, variableDictionary, certificate));
        }

        /// <summary>
        /// Same lookup for serverCertificate; the result becomes the endpoint's ClusterCertificate.
        /// </summary>
        private string ValidateServerCertificate(
            ScriptOutputAction action,
            VariableDictionary variableDictionary)
        {
            var certOut = action.Properties.TryGetValue("serverCertificate", out var value) ? value : null;
            return GetCertificates(certOut).FirstOrDefault()
                ?.Map(certificate => ValidateCertificate(action, variableDictionary, certificate));
        }

        /// <summary>
        /// The worker pool is only looked up, not otherwise checked: the first match's Id is
        /// returned, or null when none matches.
        /// </summary>
        private string ValidateDefaultWorkerPool(
            ScriptOutputAction action)
        {
            var proxyOut = action.Properties.TryGetValue("defaultWorkerPool", out var value) ? value : null;
            return GetWorkerPools(proxyOut).FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Normalises the flag to "True" or "False"; a missing property or text bool.TryParse
        /// rejects gives "False", so "yes" gives "False" while "true" gives "True".
        /// </summary>
        private string ValidateSkipTlsVerification(
            ScriptOutputAction action)
        {
            if (!action.Properties.TryGetValue("skipTlsVerification", out var skipTlsOut))
            {
                return Boolean.FalseString;
            }
            
            if (!bool.TryParse(skipTlsOut, out var skip))
            {
                return Boolean.FalseString;
            }

            return skip.ToString();
        }
    }
}
