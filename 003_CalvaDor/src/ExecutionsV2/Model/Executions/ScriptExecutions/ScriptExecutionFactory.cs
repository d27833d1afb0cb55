/*
 * Chooses the concrete ScriptExecution type for a machine execution. It looks at the endpoint the
 * script will run on: the worker's endpoint when one is available, otherwise the deployment
 * target's. An SSH endpoint yields an SshScriptExecution and any other endpoint yields a
 * TentacleScriptExecution. Each call creates a new ScriptExecutionId and passes the other
 * identifiers and isolation settings through unchanged.
 */
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using System;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;

public static class ScriptExecutionFactory
{
    public static ScriptExecution Create(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        ActionExecutionId actionExecutionId,
        CalamariExecutionId calamariExecutionId,
        MachineId machineId,
        ExecutionsDeploymentTarget deploymentTarget,
        ExecutionsWorker? worker,
        TimeSpan? isolationMutexTimeout,
        string? isolationMutexName,
        CorrelationId serverTaskCorrelationId,
        CalamariExecutionPhase? calamariExecutionPhase)
    {
        // Also falls back to the target's endpoint when a worker exists but its Endpoint is null.
        // This worker-first order mirrors the machine choice in ScriptExecution.Start.
        var endpointToExecuteOn = worker?.Endpoint ?? deploymentTarget.Endpoint;

        // Only the Tentacle variant receives machineId; the SSH variant is built without it.
        return endpointToExecuteOn is ExecutionsSshEndpoint
                ? new SshScriptExecution(
                    new ScriptExecutionId(),
                    processExecutionId,
                    stepExecutionId,
                    machineExecutionId,
                    actionExecutionId,
                    calamariExecutionId,
                    worker,
                    isolationMutexTimeout,
                    isolationMutexName,
                    serverTaskCorrelationId,
                    calamariExecutionPhase)
                : new TentacleScriptExecution(
                    new ScriptExecutionId(),
                    processExecutionId,
                    stepExecutionId,
                    machineExecutionId,
                    actionExecutionId,
                    calamariExecutionId,
                    machineId,
                    worker,
                    isolationMutexTimeout,
                    isolationMutexName,
                    serverTaskCorrelationId,
                    calamariExecutionPhase);
    }
}
