/*
 * Holds the outcome of a health check script: output variables, any exception, machine status,
 * details, operating system, agent information and latest-version state. A few methods change the
 * result after it is created, marking warnings, an exception or an update to the latest version.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IScriptRunResult
    {
        IReadOnlyDictionary<string, OutputVariable> OutputVariables { get; }
        /// <summary>
        /// The exception that was thrown during the health check, or null if no exception was thrown.
        /// </summary>
        Exception? Exception { get; }

        MachineStatus GetMachineStatus();
        void SetHasWarnings(bool hasWarnings);
        string GetDetails();
        OperatingSystemDetails? GetOperatingSystemDetails();
        bool HasLatestCalamariVersion();
        void CalamariUpdatedToLatest();
        TentacleInformation GetTentacleInformation();
        void SetException(Exception exception);
        /// <summary>
        /// The nullable returns here mean callers must handle absent operating system details,
        /// Kubernetes agent information or server comms addresses.
        /// </summary>
        KubernetesAgentHealthCheckInformation? GetKubernetesAgentInformation();
        string[]? GetKubernetesAgentServerCommsAddresses();
    }
}
