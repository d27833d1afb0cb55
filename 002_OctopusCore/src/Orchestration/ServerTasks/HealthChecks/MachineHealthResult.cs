/*
 * Builds a machine health summary from the output variables a health check returns, either after a
 * script completes or after an exception. FromScriptOutput reads the status, Tentacle version,
 * certificate algorithm, .NET description, OS details, message text and Calamari flag through the
 * dictionary extension methods. FromException sets only the status and details, and the exception
 * both chooses the status and supplies fallback details. The JSON constructor lets serialized
 * results be rebuilt. Protected setters keep most properties settable only here or in subclasses,
 * while State and HasLatestCalamariVersion stay publicly writable.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Versioning;

namespace Octopus.Core.Orchestration.ServerTasks.HealthChecks
{
    public class MachineHealthResult : IMachineHealthSummary
    {
        /// <summary>
        /// Starts as a fresh instance, so a result from FromException still has non-null OS
        /// details.
        /// </summary>
        public OperatingSystemDetails OperatingSystemDetails { get; protected set; } =
            new OperatingSystemDetails();

        [JsonConstructor]
        protected MachineHealthResult(MachineId machineId, MachineStatus state, bool causesHealthCheckToFail)
        {
            MachineId = machineId;
            State = state;
            CausesHealthCheckToFail = causesHealthCheckToFail;
        }
        public MachineId MachineId { get; protected set; }
        public MachineStatus State { get; set; }
        public IVersion? Version { get; protected set; }
        public string? DotNetFrameworkDescription { get; protected set; }
        public string? CertificateSignatureAlgorithm { get; protected set; }
        public bool HasLatestCalamariVersion { get; set; }
        public string? Details { get; protected set; }
        public bool CausesHealthCheckToFail { get; protected set; }

        public static MachineHealthResult FromScriptOutput(Machine machine, IReadOnlyDictionary<string, OutputVariable> outputVariables)
        {
            if (outputVariables is null)
            {
                throw new ArgumentNullException(nameof(outputVariables));
            }
            
            var state = outputVariables.GetMachineStatus();

            // CausesHealthCheckToFail is always false on the script-output path.
            var result = new MachineHealthResult(machine.Id.ToMachineId(), state, false);

            var tentacleInformation = outputVariables.GetTentacleInformation();
            result.Version = tentacleInformation.Version;
            result.CertificateSignatureAlgorithm = tentacleInformation.CertificateSignatureAlgorithm;
            result.DotNetFrameworkDescription = tentacleInformation.DotNetFrameworkDescription;

            result.OperatingSystemDetails = outputVariables.GetOperatingSystemDetails();
            
            result.Details = outputVariables.GetDetails();

            // A missing or unparsable flag counts as up to date.
            result.HasLatestCalamariVersion = outputVariables.HasLatestCalamariVersion();

            return result;
        }

        public static MachineHealthResult FromException(Machine machine, IReadOnlyDictionary<string, OutputVariable> outputVariables, Exception ex, bool causesHealthCheckToFail)
        {
            if (outputVariables is null)
            {
                throw new ArgumentNullException(nameof(outputVariables));
            }
            
            // Because the exception is passed, the status depends on the exception type rather
            // than the warnings variable.
            var state = outputVariables.GetMachineStatus(ex);
            
            return new MachineHealthResult(machine.Id.ToMachineId(), state, causesHealthCheckToFail)
            {
                Details = outputVariables.GetDetails(ex)
            };
        }
    }
}
