/*
 * Builds a per-machine health check result, either from a finished script's output variables or
 * from an exception raised during the check. The private constructor leaves FromScriptResult and
 * FromException as the only ways to create one. Both fill in the machine id and a "name at
 * endpoint" description, then set the state: Online or HasWarnings for a script, Unavailable or
 * Offline for an exception.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources.Versioning;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Health
{
    public class MachineHealthResult
    {
        private MachineHealthResult()
        {
        }

        public string Id { get; set; }

        public MachineStatus State { get; set; }

        public SemanticVersion Version { get; set; }

        public string CertificateSignatureAlgorithm { get; set; }

        public bool HasLatestCalamariVersion { get; set; }

        public string Details { get; set; }

        public string Description { get; set; }

        public bool CausesHealthCheckToFail { get; set; }

        public static MachineHealthResult FromScriptResult(Machine machine, ScriptResult result)
        {
            // A script result starts as Online and is downgraded to HasWarnings only if the script
            // reports warnings.
            var healthcheckResult = new MachineHealthResult
            {
                Id = machine.Id,
                Description = Describe(machine),
                State = MachineStatus.Online
            };

            if (result.OutputVariables.TryGetValue("TentacleVersion", out var version))
            {
                // Version stays null when the script outputs no TentacleVersion, and the recorder
                // then treats the machine as needing no upgrade.
                healthcheckResult.Version = new SemanticVersion(version);
            }

            if (result.OutputVariables.TryGetValue("TentacleCertificateSignatureAlgorithm", out var algorithm))
            {
                healthcheckResult.CertificateSignatureAlgorithm = algorithm;
            }

            // A missing variable takes the given default: no HasWarnings value means false, and no
            // HasLatestCalamariVersion value means true.
            var machineHasWarnings = GetBooleanVariableOrDefault(result, SpecialVariables.HasWarnings, bool.FalseString);
            healthcheckResult.State = machineHasWarnings ? MachineStatus.HasWarnings : healthcheckResult.State;

            if (result.OutputVariables.TryGetValue(SpecialVariables.HealthCheckMessages, out var healthCheckMessages))
            {
                healthcheckResult.Details = healthCheckMessages;
            }

            var hasLatestCalamariVersion = GetBooleanVariableOrDefault(result, SpecialVariables.HasLatestCalamariVersion, bool.TrueString);
            healthcheckResult.HasLatestCalamariVersion = hasLatestCalamariVersion;

            return healthcheckResult;
        }

        static bool GetBooleanVariableOrDefault(ScriptResult result, string variableName, string defaultValue)
        {
            if (!result.OutputVariables.TryGetValue(variableName, out var value))
            {
                value = defaultValue;
            }
            // bool.Parse accepts only "True" or "False", in any case and with surrounding
            // whitespace, and throws FormatException on anything else.
            return bool.Parse(value);
        }

        public static MachineHealthResult FromException(Machine machine, ScriptResult scriptResult, Exception ex)
        {
            var result = new MachineHealthResult
            {
                Id = machine.Id,
                Description = Describe(machine),
                State = MachineStatus.Unavailable
            };

            // If the exception occurred after the script completed, use any warnings from the script outputs
            if (scriptResult != null && scriptResult.OutputVariables.TryGetValue(SpecialVariables.HealthCheckMessages, out var healthCheckMessages))
            {
                result.Details = healthCheckMessages;
            }
            else
            {
                // If the exception occurred before completing the script, extract the exception message and all inner exceptions
                result.Details = ex.PrettyPrint();
            }

            // Halibut client errors and SSH endpoint connection errors mark the machine Offline;
            // any other exception leaves it Unavailable.
            if (ex is Halibut.HalibutClientException || ex is Octopus.Worker.Ssh.SshEndpointConnectionException)
            {
                result.State = MachineStatus.Offline;
            }

            return result;
        }

        static string Describe(Machine machine)
        {
            // For example, a machine named web01 is described as "web01 at " followed by its
            // endpoint's string form.
            return machine.Name + " at " + machine.Endpoint;
        }
    }
}
