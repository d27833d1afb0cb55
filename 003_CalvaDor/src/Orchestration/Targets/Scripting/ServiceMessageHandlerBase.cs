/*
 * Base for handlers that act on service messages emitted by scripts. A subclass names its message
 * type through ServiceMessageType, and CanHandleMessage matches an action's name against it. The
 * other helpers read and check an action's properties, split comma-separated values, and turn ids
 * or names into stored records. Each lookup opens its own store transaction and resolves every
 * entry through GetResourcesByIdOrName, which tries a load by id first and falls back to a match
 * on Name. Validation failures go through ActionNotValid, which throws one exception carrying
 * every message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public abstract class ServiceMessageHandlerBase
    {
        protected readonly ILog logger;
        protected readonly IOctopusRelationalStore store;
        protected readonly IEventStore eventStore;

        protected ServiceMessageHandlerBase(
            ILog logger, 
            IOctopusRelationalStore store,
            IEventStore eventStore)
        {
            this.logger = logger;
            this.store = store;
            this.eventStore = eventStore;
        }
        
        /// <summary>
        /// Virtual so a subclass can widen the test. The default compares with invariant culture
        /// and ignores case, so an action named in any casing of ServiceMessageType is accepted.
        /// </summary>
        public virtual bool CanHandleMessage(ScriptOutputAction action)
        {
            return action.Name.Equals(ServiceMessageType, StringComparison.InvariantCultureIgnoreCase);
        }
        
        protected void LogScriptOutputAction(ScriptOutputAction action, string handlerContext)
        {
            logger.Verbose($"{handlerContext} - {action.Name}");
            logger.Verbose($"{action.Properties.Count} properties found");
            foreach (var property in action.Properties)
            {
                // The key is lowercased before the check, so keys such as "AdminPassword" or
                // "PASSWORD" both have their values masked. All other values are written in full
                // at verbose level.
                if (property.Key.ToLower().Contains("password"))
                    logger.Verbose($"\t{property.Key} = *************");
                else
                    logger.Verbose($"\t{property.Key} = {property.Value}");
            }
        }

        /// <summary>
        /// Blank or null entries are dropped, then each remaining entry is split on commas with
        /// empty pieces removed. Pieces are not trimmed. For example, GetStrings("a,b", " ",
        /// "c,,d") gives ["a","b","c","d"], while "a, b" gives ["a"," b"].
        /// </summary>
        protected string[] GetStrings(params string[] values)
        {
            if (!values.Any()) return new string[] {};
            return values
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .SelectMany(v => v.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                .ToArray();
        }

        /// <summary>
        /// True only when the property is present, non-empty, and parses as a Guid. The &amp;&amp;
        /// short-circuit keeps IsGuid from reading a key that is absent.
        /// </summary>
        protected bool ContainsPropertyWithGuid(ScriptOutputAction action, string propertyName)
        {
            return ContainsPropertyWithValue(action, propertyName) && IsGuid(action, propertyName);
        }

        /// <summary>
        /// Whitespace counts as a value here, whereas GetStrings discards it.
        /// </summary>
        protected bool ContainsPropertyWithValue(ScriptOutputAction action, string propertyName)
        {
            return action.Properties.ContainsKey(propertyName) && !string.IsNullOrEmpty(action.Properties[propertyName]);
        }

        /// <summary>
        /// Reads the property without a presence check, so callers first confirm it exists, as
        /// ContainsPropertyWithGuid does.
        /// </summary>
        protected bool IsGuid(ScriptOutputAction action, string propertyName)
        {
            return Guid.TryParse(action.Properties[propertyName], out _);
        }
        
        /// <summary>
        /// Resolves the environment by id or by name. When nothing matches, it returns false, so an
        /// unknown environment is treated as not allowing dynamic infrastructure.
        /// </summary>
        protected bool EnvironmentSupportsDynamicInfrastructure(string environmentId)
        {
            var environment = GetResourcesByIdOrName<DeploymentEnvironment>(environmentId);
            return environment != null && EnvironmentSupportsDynamicInfrastructure(environment);
        }
        
        protected bool EnvironmentSupportsDynamicInfrastructure(DeploymentEnvironment environment)
        {
            return environment.AllowDynamicInfrastructure;
        }

        /// <summary>
        /// CallerMemberName tags the transaction with the calling member, for example
        /// "ServiceMessageHandlerBase.EnvironmentSupportsDynamicInfrastructure". The method returns
        /// the first resolved record, or null when nothing matched.
        /// </summary>
        T GetResourcesByIdOrName<T>(string idOrName, [System.Runtime.CompilerServices.CallerMemberName] string context = "") where T : class, IId
        {
            using var transaction = store.BeginTransaction(context: $"ServiceMessageHandlerBase.{context}");

            var results = GetResourcesByIdOrName<T>(transaction, idOrName);
            return results?.FirstOrDefault();
        }
        /// <summary>
        /// Blank entries are skipped, and entries that match nothing are dropped without error. The
        /// result can therefore be shorter than the input, it keeps input order, and a repeated
        /// entry yields the same record twice. For example, ["Envs-1", "Production", "unknown"]
        /// returns at most two records.
        /// </summary>
        protected T[] GetResourcesByIdOrName<T>(IRelationalTransaction transaction, params string[] idOrNameCollection) where T : class, IId
        {
            var resources = new List<T>();

            foreach (var idOrName in idOrNameCollection.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var resource = transaction.Load<T>(idOrName);
                if (resource != null)
                {
                    resources.Add(resource);
                    continue;
                }
                // Only reached when loading by id found nothing. When several records share the
                // name, the first row returned is used; no ordering is set on the query.
                var similarResources = transaction.Query<T>()
                    .Where("Name", UnarySqlOperand.Equal, idOrName);
                if (similarResources.Any())
                {
                    resource = similarResources.ToList().First();
                    resources.Add(resource);
                }
            }

            return resources.ToArray();
        }

        /// <summary>
        /// Unresolved ids or names simply vanish from the result, so callers compare counts if
        /// every entry must exist.
        /// </summary>
        protected string[] GetAccountIds(params string[] accountIdOrNames)
        {
            var accounts = GetAccounts(accountIdOrNames);
            
            return accounts.Select(x => x.Id).ToArray();
        }

        protected List<Account> GetAccounts(params string[] accountIdOrNames)
        {
            var accounts = new List<Account>();
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetAccountIds"))
            {
                accounts.AddRange(GetResourcesByIdOrName<Account>(transaction, accountIdOrNames));
            }

            return accounts;
        }
        
        /// <summary>
        /// Returns an empty list for null or no names without opening a transaction.
        /// </summary>
        protected List<Proxy> GetProxies(params string[] proxyIdOrNames)
        {
            var proxies = new List<Proxy>();
            if (proxyIdOrNames == null || proxyIdOrNames.Length == 0)
                return proxies;
            
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetProxies"))
            {
                proxies.AddRange(GetResourcesByIdOrName<Proxy>(transaction, proxyIdOrNames));
            }

            return proxies;
        }
        
        /// <summary>
        /// Follows the same empty-input shortcut as GetProxies.
        /// </summary>
        protected List<WorkerPool> GetWorkerPools(params string[] workerPoolIdOrNames)
        {
            var workerPools = new List<WorkerPool>();
            if (workerPoolIdOrNames == null || workerPoolIdOrNames.Length == 0)
                return workerPools;
            
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetWorkerPools"))
            {
                workerPools.AddRange(GetResourcesByIdOrName<WorkerPool>(transaction, workerPoolIdOrNames));
            }

            return workerPools;
        }
        
        /// <summary>
        /// Loads by id only, with no fallback to a name, and passes a failed load through as null.
        /// </summary>
        protected Project GetProject(string projectId)
        {
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetProject"))
            {
                return transaction.Load<Project>(projectId);
            }
        }

        /// <summary>
        /// Resolves all entries inside one transaction. Unmatched entries are dropped, as in
        /// GetResourcesByIdOrName.
        /// </summary>
        protected DeploymentTarget[] GetMachines(params string[] machineIdOrNames)
        {
            var machines = new List<DeploymentTarget>();
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetMachineIds"))
            {
                machines.AddRange(GetResourcesByIdOrName<DeploymentTarget>(transaction, machineIdOrNames));
            }

            return machines.ToArray();
        }
        
        protected string[] GetMachineIds(params string[] machineIdOrNames)
        {
            var machines = GetMachines(machineIdOrNames);
            return machines.Select(x => x.Id).ToArray();
        }
        
        protected string[] GetEnvironmentIds(params string[] environmentIdOrNames)
        {
            var environments = new List<DeploymentEnvironment>();
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetEnvironmentIds"))
            {
                environments.AddRange(GetResourcesByIdOrName<DeploymentEnvironment>(transaction, environmentIdOrNames));
            }

            return environments.Select(x => x.Id).ToArray();
        }
        
        protected string[] GetTenantIds(params string[] tenantIdOrNames)
        {
            var tenants = new List<Tenant>();
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetTenantIds"))
            {
                tenants.AddRange(GetResourcesByIdOrName<Tenant>(transaction, tenantIdOrNames));
            }

            return tenants.Select(x => x.Id).ToArray();
        }
        
        protected List<Core.Model.Certificate> GetCertificates(params string[] certificateIdOrNames)
        {
            var certificates = new List<Core.Model.Certificate>();
            using (var transaction = store.BeginTransaction(context: "ServiceMessageHandlerBase.GetCertificateIds"))
            {
                certificates.AddRange(GetResourcesByIdOrName<Core.Model.Certificate>(transaction, certificateIdOrNames));
            }

            return certificates;
        }

        protected string[] GetCertificateIds(params string[] certificateIdOrNames)
        {
            var certificates = GetCertificates(certificateIdOrNames);
            return certificates.Select(x => x.Id).ToArray();
        }

        /// <summary>
        /// When the property has a non-empty value, it is split on commas. Otherwise the variable's
        /// value is used unsplit as a single element. For example, property "a,b" gives ["a","b"],
        /// while an absent property with a variable holding "x,y" gives ["x,y"].
        /// </summary>
        protected string[] GetStringsWithVariableFallback(ScriptOutputAction action, string actionProperty, Octostache.VariableDictionary variableDictionary, string variableName)
        {
            string[] strings;
            if (ContainsPropertyWithValue(action, actionProperty))
            {
                strings = GetStrings(action.Properties[actionProperty]);
            }
            else
            {
                strings = new[] {variableDictionary[variableName]};
            }

            return strings;
        }

        /// <summary>
        /// Always throws. Each message is trimmed and given a trailing period if it lacks one, then
        /// the messages are joined with spaces. For action "X" with ["Bad name", "Bad id."], the
        /// message reads "X is invalid. Bad name. Bad id."
        /// </summary>
        protected void ActionNotValid(ScriptOutputAction action, IEnumerable<string> errorMessages)
        {
            throw new Exception($"{action.Name} is invalid. {string.Join(" ", errorMessages.Select(x => x.Trim()).Select(x => x.EndsWith(".") ? x : $"{x}."))}");
        }

        protected bool CanUpdateExisting(ScriptOutputAction action)
        {
            // The property is read without a presence check. bool.TryParse ignores case, so "True"
            // and "true" both enable updating, and any value that does not parse leaves false.
            bool.TryParse(action.Properties["updateIfExisting"], out var updateIfExisting);
            return updateIfExisting;
        }

        /// <summary>
        /// The name CanHandleMessage compares against.
        /// </summary>
        public abstract string ServiceMessageType { get; }
    }
}
