/*
 * Builds variable declarations that describe deployment targets: one list of every machine id, one
 * id list per role, and variables scoped to each machine. The public async method opens a unit of
 * work, loads the environment, its accounts and the tag set store, and passes them to a private
 * overload. For each machine, that overload collects the machine's own variables, tag names,
 * tenant ids and the variables of the accounts its endpoint uses. If the endpoint has a
 * certificate to expand, it adds certificate variables loaded in a second unit of work, then
 * copies every variable with a scope of that machine's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    public class MachineVariableCollector : IMachineVariableCollector
    {
        /// <summary>
        /// Used only to load and validate certificate-typed variables while building machine-scoped
        /// variables.
        /// </summary>
        readonly IExpandVariableService expandVariableService;
        /// <summary>
        /// Tells which account ids an endpoint uses and whether it carries a certificate that needs
        /// expanding.
        /// </summary>
        readonly IEndpointService endpointService;
        /// <summary>
        /// Runs each lambda in its own unit of work, resolving the stores or query executor the
        /// lambda asks for.
        /// </summary>
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public MachineVariableCollector(IExpandVariableService expandVariableService, IEndpointService endpointService, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.expandVariableService = expandVariableService;
            this.endpointService = endpointService;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Takes only each target's Id and hands off to the static overload, so both overloads
        /// produce the same declaration.
        /// </summary>
        public VariableDeclaration CollectMachines(IEnumerable<DeploymentTarget> environmentMachines)
        {
            return CollectMachines(environmentMachines.Select(x => x.Id));
        }

        /// <summary>
        /// Static, so callers that hold only ids need no instance; the ids become one
        /// Deployment.Machines value through ReferenceCollection's string form.
        /// </summary>
        public static VariableDeclaration CollectMachines(IEnumerable<string> environmentMachineIds)
        {
            var x = new ReferenceCollection(environmentMachineIds);
            return new VariableDeclaration(SpecialVariables.Deployment.Machines, x.ToString());
        }

        public IReadOnlyCollection<VariableDeclaration> CollectMachineByRoleVariables(IEnumerable<DeploymentTarget> environmentMachines)
        {
            // Environment collector uses the environment roles which are case insensitive, so this doesn't need to be.
            // If the case changes, an ERDT may remove the role or machine that ended up here based on a case sensitive compare
            // and the template will blow up with trying to find a variable because the matched to variable doesn't exist.
            var x = (from m in environmentMachines
                     from r in m.Roles
                     select new {m, r}).GroupBy(mr => mr.r, mr => mr.m, StringComparer.OrdinalIgnoreCase);

            // One declaration per role group. For example, M1 with roles {web} and M2 with roles
            // {Web, db} give "web" → [M1, M2] and "db" → [M2], keyed by the casing seen first.
            // Machines with no roles appear in no group.
            return x.Select(grouping => new VariableDeclaration(
                SpecialVariables.Environment.MachinesInRole(grouping.Key),
                new ReferenceCollection(grouping.Select(m => m.Id)).ToString())).ToList();
        }

        /// <summary>
        /// The environment and account lookups run inside the unit of work so the stores the lambda
        /// asks for are available while the per-machine overload runs.
        /// </summary>
        public async Task<IReadOnlyCollection<VariableDeclaration>> CollectMachineScopedVariables(IEnumerable<DeploymentTarget> environmentMachines, DeploymentEnvironmentId environmentId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async ( IDocumentStore<Octopus.Core.Model.Accounts.Spaces.SpaceAccount, string> accountDocumentStore,
                        IDocumentStore<Octopus.Core.Model.TagSets.TagSet, string> tagSetDocumentStore,
                        IDocumentStore<Octopus.Core.Model.Environments.DeploymentEnvironmentBase, string> environmentDocumentStore,
                        CancellationToken ct) =>
                {
                    // Single throws unless exactly one environment's id string equals the
                    // requested id, so a missing or duplicated environment stops the collection
                    // here.
                    var environment = environmentDocumentStore.Query().AsEnumerable().Single(x => x.Id.ToString() == environmentId.Value);
                    // Only accounts kept by this case-insensitive filter can later be matched to a
                    // machine endpoint's account ids.
                    var environmentAccounts = accountDocumentStore
                        .Query().AsEnumerable().Where(a => string.Compare(a.EnvironmentIds.ToString(), environmentId.Value, StringComparison.InvariantCultureIgnoreCase) == 0)
                        .ToList();
                    // The cast widens the List to the read-only interface that the lambda's return
                    // type requires.
                    return (IReadOnlyCollection<VariableDeclaration>)await CollectMachineScopedVariables(environment, environmentMachines, environmentAccounts, tagSetDocumentStore, ct);
                },
                cancellationToken,
                nameof(CollectMachineScopedVariables));
        }

        async Task<List<VariableDeclaration>> CollectMachineScopedVariables(
            DeploymentEnvironmentBase environment,
            IEnumerable<DeploymentTarget> environmentMachines,
            IList<Octopus.Core.Model.Accounts.Spaces.SpaceAccount> environmentAccounts,
            IDocumentStore<Octopus.Core.Model.TagSets.TagSet, string> tagSetDocumentStore,
            CancellationToken cancellationToken)
        {
            var result = new List<VariableDeclaration>();
            foreach (var machine in environmentMachines)
            {
                // A new collection for each machine keeps one machine's variables out of the next
                // machine's scope.
                var machineVariables = new VariableCollection();
                machine.ContributeVariables(machineVariables);

                // Looks up the machine's tenant tags in the tag set store and keeps only their
                // canonical names as the Machine.Tags value.
                var machineTags = tagSetDocumentStore.Find(machine.TenantTags.ToReferenceCollection<TagCanonicalIdOrName>()).Select(t => t.CanonicalName.Value);
                machineVariables.Add(SpecialVariables.Machine.Tags, machineTags);

                // Tenant ids are stored as an array of their string values.
                machineVariables.Add(SpecialVariables.Machine.TenantIds, machine.TenantIds.Select(x => x.Value).ToArray());

                if (endpointService.TryGetAccountIds(machine.Endpoint, out var accountIds))
                {
                    foreach (var accountId in accountIds)
                    {
                        // SingleOrDefault throws on duplicate ids; no match falls to the explicit
                        // exception below, which prints "<empty>" for an empty id so the message
                        // stays readable.
                        var account = environmentAccounts.SingleOrDefault(x => x.Id == accountId);
                        if (account is null)
                            throw new InvalidOperationException("Failed to find account with matching id: " + (string.IsNullOrEmpty(accountId) ? "<empty>" : accountId));
                        account.ContributeVariables(machineVariables);
                    }
                }

                // Runs after the account variables are added, because the certificate lookup reads
                // the machineVariables collected so far.
                if (endpointService.HasExpandableCertificate(machine.Endpoint))
                {
                    await unitOfWorkExecutor.Execute(
                        async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                        {
                            await Task.CompletedTask;
                            // Only machine variables and the environment are supplied; every
                            // project, tenant and process input is null.
                            var certificates = expandVariableService.LoadAndValidateExpandVariable<Certificate>("certificate",
                                "certificates",
                                new List<VariableType> { VariableType.Certificate },
                                queryExecutor,
                                projectVariables: null,
                                libraryVariables: null,
                                tenantVariables: null,
                                machineVariables: machineVariables,
                                project: null,
                                process: null,
                                environment: environment,
                                channel: null,
                                tenant: null,
                                tenantTagTester: null);

                            // Adds the loaded certificates' typed variables into the same
                            // per-machine collection, so they receive the machine scope below.
                            machineVariables.ExpandTypedVariables(certificates);
                        },
                        CancellationToken.None,
                        nameof(CollectMachineScopedVariables));
                }

                // Make sure we set the correct scope before returning it
                foreach (var variable in machineVariables)
                    result.Add(variable.Duplicate(b =>
                        b.SetScope(new ScopeSpecification(ScopeField.Machine, new ScopeValue(machine.Id)))
                    ));
            }

            // One flat list for all machines; for example, two machines with five variables each
            // give ten declarations, each scoped to its own machine id.
            return result;
        }
    }
}
