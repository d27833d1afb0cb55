/*
 * Reads typed health-check facts from script output variables keyed by name. Every lookup goes
 * through TryGetVariable, which treats a missing key and a null value alike. Absent data therefore
 * falls back to defaults or null instead of throwing. Versions are parsed with
 * TryCreateSemanticVersion, so malformed text gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halibut;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.Targets.Ssh;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;
using Octopus.Versioning;

namespace Octopus.Core.Orchestration.ServerTasks.HealthChecks
{
    public static class OutputVariableDictionaryExtensionMethods
    {
        /// <summary>
        /// When an exception is given, the variables are ignored: Halibut client and SSH connection
        /// failures map to ConnectionFailed, and anything else maps to Unknown. Otherwise the
        /// HasWarnings variable chooses between HasWarnings and Online, defaulting to Online.
        /// </summary>
        public static MachineStatus GetMachineStatus(this IReadOnlyDictionary<string, OutputVariable> variables, Exception? exception = null)
        {
            if (exception is not null)
            {
                return exception is HalibutClientException or SshEndpointConnectionException ? MachineStatus.ConnectionFailed : MachineStatus.Unknown;
            }

            var healthCheckFailed = variables.GetBooleanVariableOrDefault(SpecialVariables.HasWarnings, false);

            return healthCheckFailed ? MachineStatus.HasWarnings : MachineStatus.Online;
        }

        public static TentacleInformation GetTentacleInformation(this IReadOnlyDictionary<string, OutputVariable> variables)
        {
            var certificateSignatureAlgorithm = variables.GetVariableOrDefault("TentacleCertificateSignatureAlgorithm");
            var dotNetFrameworkDescription = variables.GetVariableOrDefault("TentacleNetFrameworkDescription");
#pragma warning disable CS0618
            IVersion? version = null;
            
            if (variables.TryGetVariable("TentacleVersion", out var value))
            {
                version = VersionFactory.TryCreateSemanticVersion(value);
            }
#pragma warning restore CS0618

            return new TentacleInformation(version, certificateSignatureAlgorithm, dotNetFrameworkDescription);
        }
        
        /// <summary>
        /// Returns null unless the agent version and the Tentacle version both parse and the Helm
        /// release name and namespace are present. The monitor flag defaults to false. The
        /// permissions-controller version and metrics are optional and may be null.
        /// </summary>
        public static KubernetesAgentHealthCheckInformation? GetKubernetesAgentInformation(this IReadOnlyDictionary<string, OutputVariable> variables)
        {
            if (!variables.TryGetVariable("KubernetesAgentVersion", out var agentVersion))
                return null;

            var assessedAgentVersion = VersionFactory.TryCreateSemanticVersion(agentVersion);
            // With short-circuiting &&, each out variable is definitely assigned only when every
            // check before it passes, which is why they are used only inside the block.
            if (
                assessedAgentVersion is not null && 
                variables.TryGetVariable("KubernetesAgentHelmReleaseName", out var helmReleaseName) &&
                variables.TryGetVariable("KubernetesAgentNamespace", out var kubernetesNamespace) &&
                variables.TryGetVariable("TentacleVersion", out var tentacleVersion))
            {
#pragma warning disable CS0618
                var assessedTentacleVersion = VersionFactory.TryCreateSemanticVersion(tentacleVersion);
#pragma warning restore CS0618
                if (assessedTentacleVersion is not null)
                {
                    var kubernetesMonitorEnabled = variables.GetBooleanVariableOrDefault("KubernetesMonitorEnabled", false);
#pragma warning disable CS0618
                    IVersion? octopusPermissionsControllerVersion = null;
                    if (variables.TryGetVariable("OctopusPermissionsControllerVersion", out var octopusPermissionControllerVersion))
                    {
                        octopusPermissionsControllerVersion = VersionFactory.TryCreateSemanticVersion(octopusPermissionControllerVersion);
                    }
#pragma warning restore CS0618
                    var octopusPermissionsControllerMetrics = variables.GetVariableOrDefault("OctopusPermissionsControllerMetrics");

                    return new KubernetesAgentHealthCheckInformation(assessedAgentVersion, assessedTentacleVersion, helmReleaseName, kubernetesNamespace, kubernetesMonitorEnabled, octopusPermissionsControllerVersion, octopusPermissionsControllerMetrics);
                }
            }

            return null;
        }

        /// <summary>
        /// Example: "a,,b" gives ["a","b"]. Entries are not trimmed, so "a, b" gives ["a"," b"]. A
        /// missing variable gives an empty array.
        /// </summary>
        public static string[] GetKubernetesAgentServerCommsAddresses(this IReadOnlyDictionary<string, OutputVariable> variables)
        {
            if (!variables.TryGetVariable("ServerCommsAddresses", out var serverCommsAddresses)) return Array.Empty<string>();
            return serverCommsAddresses.Split(",").Where(a => !a.IsNullOrEmpty()).ToArray();
        }

        public static OperatingSystemDetails GetOperatingSystemDetails(this IReadOnlyDictionary<string, OutputVariable> variables)
        {
            // Each missing string field becomes OperatingSystemDetails.UnknownValue, and
            // IsRunningInContainer defaults to false.
            return new OperatingSystemDetails
            {
                Name = variables.GetVariableOrDefault("OSName", OperatingSystemDetails.UnknownValue),
                Architecture = variables.GetVariableOrDefault("OSArchitecture", OperatingSystemDetails.UnknownValue),
                Version = variables.GetVariableOrDefault("OSVersion", OperatingSystemDetails.UnknownValue),
                ShellName = variables.GetVariableOrDefault("ShellName", OperatingSystemDetails.UnknownValue),
                ShellVersion = variables.GetVariableOrDefault("ShellVersion", OperatingSystemDetails.UnknownValue),
                IsRunningInContainer = variables.GetBooleanVariableOrDefault("IsRunningInContainer", false)
            };
        }

        public static string? GetDetails(this IReadOnlyDictionary<string, OutputVariable> variables, Exception? exception = null)
        {
            // HealthCheckMessages takes priority. The pretty-printed exception is used only when
            // that variable is absent, and with neither the result is null.
            return variables.GetVariableOrDefault(SpecialVariables.HealthCheckMessages, exception?.PrettyPrint());
        }

        public static bool HasLatestCalamariVersion(this IReadOnlyDictionary<string, OutputVariable> variables)
        {
            return variables.GetBooleanVariableOrDefault(SpecialVariables.HasLatestCalamariVersion, true);
        }

        static bool TryGetVariable(this IReadOnlyDictionary<string, OutputVariable> variables, string variableName,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)]out string? value)
        {
            // A key that is present but holds a null value counts as missing, so a true return
            // always carries a non-null string.
            if (variables.TryGetValue(variableName, out var outputVariable) &&
                outputVariable.Value != null)
            {
                value = outputVariable.Value;
                return true;
            }

            value = null;
            return false;
        }

        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("defaultValue")]
        static string? GetVariableOrDefault(this IReadOnlyDictionary<string, OutputVariable> variables,
            string variableName, string? defaultValue = null)
        {
            return variables.TryGetVariable(variableName, out var value)
                ? value
                : defaultValue;
        }

        static bool GetBooleanVariableOrDefault(this IReadOnlyDictionary<string, OutputVariable> variables, string variableName, bool defaultValue)
        {
            // The default is turned into "True" or "False" so it goes through the same parse.
            // bool.TryParse ignores case, and text such as "yes" fails and falls back to
            // defaultValue.
            return bool.TryParse(variables.GetVariableOrDefault(variableName, defaultValue.ToString()), out var result) ? result : defaultValue;
        }
    }
}
