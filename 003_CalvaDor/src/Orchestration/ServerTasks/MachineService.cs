/*
 * Reads a machine's policy to answer the health check and update questions, and writes a machine
 * offline. Every policy question goes through LoadPolicy, which opens a short transaction of its
 * own on the raw store for each call, so nothing is cached and two questions about one machine
 * read the policy twice. The deployment skip checks never touch the store: they answer from the
 * project's connectivity policy alone. Taking a machine offline loads, changes and commits the
 * machine inside one transaction.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Policies;
using Octopus.Core.RelationalStorage;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks;

/// <summary>
/// Answers what a machine's policy allows (skipping when unreachable, Calamari, Tentacle and
/// Kubernetes agent updates, the account used for Tentacle updates) and takes machines offline.
/// A machine with no policy of its own follows the default machine policy.
/// </summary>
public class MachineService : IMachineService, IMachineOfflineService
{
    /// <summary>
    /// The only state held; each method begins and disposes its own transactions from it.
    /// </summary>
    readonly IRawRelationalStore store;

    public MachineService(IRawRelationalStore store)
    {
        this.store = store;
    }

    public async Task<bool> CanMachineBeSkippedDuringHealthCheck(Machine machine, CancellationToken cancellationToken)
    {
        var policy = await LoadPolicy(machine.MachinePolicyId, cancellationToken);
        // Only MayBeOfflineAndCanBeSkipped allows skipping; every other connectivity behavior
        // gives false.
        return policy.MachineConnectivityPolicy.MachineConnectivityBehavior == MachineConnectivityBehavior.MayBeOfflineAndCanBeSkipped;
    }

    /// <summary>
    /// The target is not read; the answer depends only on the project's SkipMachineBehavior.
    /// </summary>
    public Task<bool> CanMachineBeSkippedDuringDeployment(DeploymentTarget deploymentTarget, DeploymentConnectivityPolicy projectConnectivityPolicy, CancellationToken cancellationToken)
        => Task.FromResult(projectConnectivityPolicy.SkipMachineBehavior == SkipMachineBehavior.SkipUnavailableMachines);

    /// <summary>
    /// Same rule as the overload above, for executions targets.
    /// </summary>
    public Task<bool> CanMachineBeSkippedDuringDeployment(ExecutionsDeploymentTarget deploymentTarget, DeploymentConnectivityPolicy projectConnectivityPolicy, CancellationToken cancellationToken)
        => Task.FromResult(projectConnectivityPolicy.SkipMachineBehavior == SkipMachineBehavior.SkipUnavailableMachines);

    public async Task<bool> CanCalamariBeUpdatedOnFirstHealthCheck(Machine machine, CancellationToken cancellationToken)
    {
        var behavior = (await LoadPolicy(machine.MachinePolicyId, cancellationToken)).MachineUpdatePolicy.CalamariUpdateBehavior;
        // UpdateOnNewMachine gives true here but false from CanCalamariBeUpdatedOnAnyHealthCheck;
        // UpdateAlways gives true from both.
        return behavior is CalamariUpdateBehavior.UpdateOnNewMachine or CalamariUpdateBehavior.UpdateAlways;
    }

    /// <summary>
    /// Only UpdateAlways counts, so new-machine-only policies are excluded.
    /// </summary>
    public async Task<bool> CanCalamariBeUpdatedOnAnyHealthCheck(Machine machine, CancellationToken cancellationToken)
        => (await LoadPolicy(machine.MachinePolicyId, cancellationToken)).MachineUpdatePolicy.CalamariUpdateBehavior == CalamariUpdateBehavior.UpdateAlways;

    public async Task<bool> CanTentacleBeUpdated(Machine machine, CancellationToken cancellationToken)
        => (await LoadPolicy(machine.MachinePolicyId, cancellationToken)).MachineUpdatePolicy.TentacleUpdateBehavior == TentacleUpdateBehavior.Update;

    public async Task<SpaceAccount?> GetTentacleUpdateAccount(Machine machine, CancellationToken cancellationToken)
    {
        var accountId = (await LoadPolicy(machine.MachinePolicyId, cancellationToken)).MachineUpdatePolicy.TentacleUpdateAccountId;
        // A null, empty or whitespace account id returns null before a second transaction is
        // opened.
        if (string.IsNullOrWhiteSpace(accountId))
            return null;

        // A separate transaction from the one LoadPolicy used, so the policy and the account are
        // not read together.
        await using var transaction = await store.BeginTransactionAsync($"{nameof(MachineService)}.{nameof(GetTentacleUpdateAccount)}", cancellationToken);
        return await transaction.LoadAsync<SpaceAccount, string>(accountId, cancellationToken);
    }

    public async Task<bool> CanKubernetesAgentBeUpdated(Machine machine, CancellationToken cancellationToken)
        => (await LoadPolicy(machine.MachinePolicyId, cancellationToken)).MachineUpdatePolicy.KubernetesAgentUpdateBehavior == KubernetesAgentUpdateBehavior.Update;

    public async Task TakeMachineOfflineAndCommit(MachineId machineId, Instant now, CancellationToken cancellationToken)
    {
        await using var transaction = await store.BeginTransactionAsync($"{nameof(MachineService)}.{nameof(TakeMachineOfflineAndCommit)}", cancellationToken);
        var machine = await transaction.LoadRequiredAsync<Machine, string>(machineId.Value, cancellationToken);
        // Offline changes only the loaded object; Update stages it and CommitAsync is what writes
        // it.
        machine.Offline(now);
        transaction.Update(machine);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The transaction is disposed when the method returns, after the awaited load has finished.
    /// </summary>
    async Task<MachinePolicy> LoadPolicy(string? machinePolicyId, CancellationToken cancellationToken)
    {
        await using var transaction = await store.BeginTransactionAsync($"{nameof(MachineService)}.{nameof(LoadPolicy)}", cancellationToken);
        // Only a null id falls back to the default policy; an empty string is passed through
        // unchanged.
        return await transaction.LoadRequiredAsync<MachinePolicy, string>(machinePolicyId ?? MachinePolicy.DefaultMachinePolicyId, cancellationToken);
    }
}
