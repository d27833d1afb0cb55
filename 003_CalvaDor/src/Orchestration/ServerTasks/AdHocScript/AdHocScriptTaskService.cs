/*
 * Runs an ad hoc script task. It resolves the script body and syntax either from the task
 * arguments or from a stored action template, gathers machine, account, certificate and property
 * variables into a collection the caller supplies, and dispatches the script to a target machine
 * or worker with variables narrowed to that target. When a template is used, loading it writes the
 * resolved script and template details back onto the locked server task. It also keeps the
 * template in a field, so property variables collected afterwards can expand certificate and
 * account parameters; collecting them before the script is loaded skips that expansion. Separate
 * guards throw controlled failures when the built-in worker is disabled or a cloud license is in
 * use, and worker loading can lease one dynamic worker per worker type concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;
using Octopus.Core.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Features.Tags;
using CalvaDor.Orchestration.Workers.Dynamic;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.MessageContracts.ExecutionsV2;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Shared;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    partial class AdHocScriptTaskService : IAdHocScriptTaskService
    {
        /// <summary>
        /// Task arguments that choose between an inline script and a template, and supply the
        /// properties, worker pool ids and worker ids used throughout the service.
        /// </summary>
        readonly ScriptTaskArguments arguments;
        readonly IAdHocActionDispatcher adHocActionDispatcher;
        readonly IDeploymentTargetFinder machineFinder;
        readonly ITaskContext taskContext;
        readonly ScriptActionHandler scriptActionHandler;
        readonly ILicenseChecker licenseChecker;
        readonly IControlTypeRegistry controlTypeRegistry;
        readonly IVariableTypeRegistry variableTypeRegistry;
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        readonly IDocumentStore<Certificate, string> certificateDocumentStore;
        readonly IDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly TagTesterFactory tagTesterFactory;
        readonly IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore;
        readonly IDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;
        readonly DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory;
        readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IEndpointService endpointService;
        /// <summary>
        /// Mutable state: null until LoadActionTemplate runs, then the loaded template that
        /// ExpandTypedParameterIfNecessary consults; it stays null when the arguments carry no
        /// template id.
        /// </summary>
        ActionTemplate template;

        /// <summary>
        /// Stores every dependency; no loading or validation happens until a public method is
        /// called.
        /// </summary>
        public AdHocScriptTaskService(ScriptTaskArguments arguments,
            IAdHocActionDispatcher adHocActionDispatcher,
            IDeploymentTargetFinder machineFinder,
            ITaskContext taskContext,
            ScriptActionHandler scriptActionHandler,
            ILicenseChecker licenseChecker,
            IControlTypeRegistry controlTypeRegistry,
            IVariableTypeRegistry variableTypeRegistry,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
            IDocumentStore<Certificate, string> certificateDocumentStore,
            IDocumentStore<SpaceAccount, string> accountDocumentStore,
            TagTesterFactory tagTesterFactory,
            IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore,
            IDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
            DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory,
            IDocumentStore<Tenant, string> tenantDocumentStore,
            IEndpointService endpointService)
        {
            this.arguments = arguments;
            this.adHocActionDispatcher = adHocActionDispatcher;
            this.machineFinder = machineFinder;
            this.taskContext = taskContext;
            this.scriptActionHandler = scriptActionHandler;
            this.licenseChecker = licenseChecker;
            this.controlTypeRegistry = controlTypeRegistry;
            this.variableTypeRegistry = variableTypeRegistry;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
            this.accountDocumentStore = accountDocumentStore;
            this.tagTesterFactory = tagTesterFactory;
            this.featuresConfigurationDocumentStore = featuresConfigurationDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
            this.dynamicWorkerLeaserFactory = dynamicWorkerLeaserFactory;
            this.tenantDocumentStore = tenantDocumentStore;
            this.endpointService = endpointService;
        }

        /// <summary>
        /// Adds the resolved script body and its syntax name as special variables; through
        /// LoadScript this may also load a template and update the server task.
        /// </summary>
        public async Task CollectScriptProperties(VariableCollection variables, CancellationToken cancellationToken)
        {
            var (syntax, script) = await LoadScript(cancellationToken);

            variables.Add(SpecialVariables.Action.Script.ScriptBody, script);
            variables.Add(SpecialVariables.Action.Script.Syntax, syntax.ToString());
        }

        public async Task<(ScriptSyntax Syntax, string Body)> LoadScript(CancellationToken cancellationToken)
        {
            // A template id takes precedence: when one is present, the inline Syntax and
            // ScriptBody arguments are ignored.
            if (arguments.ActionTemplateId is not null)
                return await LoadActionTemplate(cancellationToken);

            return (arguments.Syntax, arguments.ScriptBody);
        }

        async Task<(ScriptSyntax Syntax, string ScriptBody)> LoadActionTemplate(CancellationToken cancellationToken)
        {
            // Storing the template in the field here is what enables typed parameter expansion in
            // CollectPropertyVariables later.
            template = await actionTemplateDocumentStore.GetAsync(arguments.ActionTemplateId!, cancellationToken);

            template.Properties.TryGetValue(SpecialVariables.Action.Script.ScriptBody, out var script);

            // A template with no syntax property falls back to the enum's default value rather
            // than failing.
            var code = template.Properties.TryGetValue(SpecialVariables.Action.Script.Syntax, out var syntaxValue)
                ? syntaxValue.Value.ToEnum<ScriptSyntax>()
                : default(ScriptSyntax);

            // Checked before the task is locked, so a template without a body fails without
            // touching the stored task.
            if (string.IsNullOrWhiteSpace(script?.Value))
            {
                throw new ControlledFailureException("Step templates that do not include a script body are currently not supported");
            }

            // The task is read under a lock and its arguments are overwritten, so the stored task
            // reflects the script actually run, including the version and name of the template
            // that supplied it.
            var task = await serverTaskDocumentStore.GetWithLockAsync(taskContext.TaskId, cancellationToken);
            task.Arguments["ScriptBody"] = script.Value;
            task.Arguments["Syntax"] = code.ToString();
            task.Arguments["ActionTemplateVersion"] = template.Version;
            task.Arguments["ActionTemplateName"] = template.Name;

            await serverTaskDocumentStore.Update(task, cancellationToken);

            return (code, script.Value);
        }

        public async Task CollectVariables(VariableCollection variables, Machine machine, CancellationToken cancellationToken)
        {
            // Variables are gathered in a separate collection first so that all of them, including
            // expanded ones, can be rescoped to this machine at the end.
            var machineVariables = new VariableCollection();
            machine.ContributeVariables(machineVariables);

            // Each account referenced by the endpoint contributes its variables; an id that
            // resolves to no account is skipped.
            if (endpointService.TryGetAccountIds(machine.Endpoint, out var accountIds))
            {
                foreach (var id in accountIds)
                {
                    var account = await accountDocumentStore.GetAsync(id, cancellationToken);
                    account?.ContributeVariables(machineVariables);
                }
            }

            if (endpointService.HasExpandableCertificate(machine.Endpoint))
            {
                // ToList takes a snapshot, so the loop does not enumerate machineVariables while
                // adding to it; expanded variables added here are not themselves expanded again.
                var certificateVariables = machineVariables.Where(v => v.Type == VariableType.Certificate).ToList();
                foreach (var certVariable in certificateVariables)
                {
                    var cert = await certificateDocumentStore.GetAsync(certVariable.Value, cancellationToken);

                    // A certificate id that does not resolve is skipped, leaving only the
                    // unexpanded variable in place.
                    if (cert == null) continue;

                    var inflatedVariables = cert.ExpandVariable(certVariable);
                    machineVariables.AddRange(inflatedVariables);
                }
            }

            // Each variable is copied with a Machine scope set to this machine's id, so when
            // several machines contribute to the same collection, each value applies only to its
            // own machine.
            foreach (var variable in machineVariables)
                variables.Add(variable.Duplicate(v => v.SetScope(
                    new ScopeSpecification(ScopeField.Machine, new ScopeValue(machine.Id)))));
        }

        public async Task CollectPropertyVariables(VariableCollection variables, CancellationToken cancellationToken)
        {
            // No properties means no variables are added.
            if (arguments.Properties == null)
                return;

            foreach (var p in arguments.Properties)
            {
                var variable = new VariableDeclaration(p.Key, p.Value);
                variables.Add(variable);
                // The raw property is always added; expansion only adds extra variables alongside
                // it and returns none when no template is loaded.
                variables.AddRange(await ExpandTypedParameterIfNecessary(variable, cancellationToken));
            }
        }

        async Task<IEnumerable<VariableDeclaration>> ExpandTypedParameterIfNecessary(VariableDeclaration variable, CancellationToken cancellationToken)
        {
            if (template is not null)
            {
                // Matching is by exact variable name against the template's parameters.
                // Certificate parameters are checked before account parameters, so a name matching
                // both is expanded as a certificate.
                if (template.Parameters.Any(p => p.VariableName == variable.Name && p.IsCertificate()))
                    return (await certificateDocumentStore.GetAsync(variable.Value, cancellationToken)).ExpandVariable(variable);

                if (template.Parameters.Any(p => p.VariableName == variable.Name && p.IsAccount(controlTypeRegistry, variableTypeRegistry)))
                    return (await accountDocumentStore.GetAsync(variable.Value, cancellationToken)).ExpandVariable(variable);
            }

            // The empty result covers untyped parameters and the inline-script case, where
            // template is null.
            return new List<VariableDeclaration>();
        }

        public async Task RunScript<T>(T target, VariableCollection variables, ITaskLog taskLog, CancellationToken cancellationToken) where T : Machine
        {
            // A null target yields an empty scope specification. Otherwise variables are narrowed
            // as if running on that machine; for example, a value scoped to a different machine id
            // is excluded.
            var scope = target == null
                ? new ScopeScenario(new ScopeSpecification())
                : new ScopeScenario(new ScopeSpecification(ScopeField.Machine, new ScopeValue(target.Id)));

            // The child log gets a fresh state id and the collection's sensitive values, and it is
            // shared by both the command builder and the dispatcher.
            var childTaskLog = taskLog.ChildContext(new TaskLogStateId(), variables.GetSensitiveValues());

            var executionsMachine = MapFromMachineToExecutionsMachine.Map(target, endpointService);
            // The command builder defers GetCommand until the dispatcher supplies a context; the
            // variables passed are those selected for the scope above, using tag testers.
            await adHocActionDispatcher.Dispatch(
                executionsMachine,
                new ActionHandlerCommandBuilder(context => scriptActionHandler.GetCommand(context, childTaskLog)),
                childTaskLog,
                cancellationToken,
                variables.Select(scope,
                    tagTesterFactory)
            );
        }

        public async Task EnsureBuiltInWorkerEnabled(CancellationToken cancellationToken)
        {
            // Reads the single features configuration document and fails the task in a controlled
            // way if the built-in worker is turned off.
            var featuresConfiguration = await featuresConfigurationDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
            if (!featuresConfiguration.IsBuiltInWorkerEnabled)
            {
                throw new ControlledFailureException("The built in worker has been disabled.");
            }
        }

        public void EnsureNotRunningOnOctopusCloud()
        {
            // Throws when the current license is a cloud license, where the built-in worker is not
            // available.
            if (licenseChecker.IsCurrentOctopusCloudLicense())
            {
                throw new ControlledFailureException("The built in worker is not supported on Octopus Cloud.");
            }
        }

        public async Task<IEnumerable<Worker>> LoadWorkers(List<Worker> workers, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Loads only the pools whose ids are named in the arguments.
            var pools = await workerPoolDocumentStore.Query()
                .FilterByIds(arguments.WorkerPoolIds.ToArray())
                .ToListAsync(cancellationToken);

            var dynamicPools = pools.OfType<ISupportDynamicWorkers>().ToArray();
            if (dynamicPools.Any())
            {
                // Only the first pool of each worker type is leased from, and the leases run
                // concurrently. For example, pools A and B of one type and C of another give two
                // leases, from A and C. Leased workers go into the caller's workers list, not into
                // the returned sequence.
                await Task.WhenAll(
                    dynamicPools
                        .GroupBy(a => a.WorkerType)
                        .Select(a => a.First())
                        .Select(async pool => { await LeaseDynamicWorker(dynamicWorkerLeaserFactory, pool, workers, taskLog, cancellationToken); }));
            }
            
            // The returned workers come from the full worker table, narrowed by the argument pool
            // ids and worker ids.
            return (await workerDocumentStore
                        .WithFullTableCache()
                        .Query()
                        .ToListAsync(cancellationToken))
                    .FilterByPoolsUnlessEmpty(arguments.WorkerPoolIds.AsReadOnly())
                    .FilterByWorkersUnlessEmpty(arguments.WorkerIds)
                    .ToList();
        }

        /// <summary>
        /// Takes the factory as a parameter; LoadWorkers passes the field, so both refer to the
        /// same factory.
        /// </summary>
        async Task LeaseDynamicWorker(DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory, ISupportDynamicWorkers dynamicWorkerPool, List<Worker> targets, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Only the leased worker is kept; the first tuple element is discarded, so the worker
            // is added whatever that element holds.
            var (_, worker) = await dynamicWorkerLeaserFactory(dynamicWorkerPool).TryLeaseWorker(taskContext.TaskId, taskLog, cancellationToken);
            // Use lock because of multiple concurrent calls to `LeaseDynamicWorker.
            lock (targets)
            {
                targets.Add(worker);
            }
        }
    }
}
