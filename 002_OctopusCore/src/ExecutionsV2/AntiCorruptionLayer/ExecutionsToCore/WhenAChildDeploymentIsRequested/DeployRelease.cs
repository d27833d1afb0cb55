/*
 * Carries the data for a child release deployment: the target project, the package version, the
 * sensitive variables to inject, and the condition under which the deployment runs. Variables can
 * expose the injected values either as a plain string dictionary or as variable declarations
 * scoped to a channel. DeploymentCondition is a case-sensitive tiny type with three predefined
 * values and a factory that reads the condition from a variable dictionary.
 */
using Octopus.Data.Model;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using ScopeField = Octopus.Variables.ScopeField;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;

public static class DeployRelease
{
    public class Variables(
        string projectId,
        string packageVersion,
        IReadOnlyDictionary<string, SensitiveString> variablesToInject,
        DeploymentCondition deploymentCondition)
    {
        public string ProjectId { get; } = projectId;
        public string PackageVersion { get; } = packageVersion;
        public IReadOnlyDictionary<string, SensitiveString> VariablesToInject { get; } = variablesToInject;
        public DeploymentCondition DeploymentCondition { get; } = deploymentCondition;

        /// <summary>
        /// Unwraps each SensitiveString to its raw value and keeps the keys unchanged, so the
        /// result holds plain secrets.
        /// </summary>
        public Dictionary<string, string> GetRawVariablesToInject() =>
            VariablesToInject.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);

        /// <summary>
        /// Each entry becomes a declaration with a Channel scope whose value is true.ToString(),
        /// which is "True"; for example, key A with value x gives declaration A=x scoped to Channel
        /// "True".
        /// </summary>
        public VariableDeclaration[] GetScopedVariableDeclarations() =>
            VariablesToInject.Select(v =>
                    new VariableDeclaration(v.Key, v.Value.Value, false,
                        new ScopeSpecification(ScopeField.Channel, new ScopeValue(true.ToString())), null))
                .ToArray();
    }

    public class DeploymentCondition(string value) : CaseSensitiveStringTinyType(value)
    {
        public static readonly DeploymentCondition Always = new(SpecialVariables.Action.DeployRelease.DeploymentConditionValue.Always);
        public static readonly DeploymentCondition IfNotCurrentVersion = new(SpecialVariables.Action.DeployRelease.DeploymentConditionValue.IfNotCurrentVersion);
        public static readonly DeploymentCondition IfNewer = new(SpecialVariables.Action.DeployRelease.DeploymentConditionValue.IfNewer);

        /// <summary>
        /// These checks compare against the predefined instances with the tiny type's == operator.
        /// </summary>
        public bool IsAlways => this == Always;
        public bool IsIfNotCurrentVersion => this == IfNotCurrentVersion;
        public bool IsIfNewer => this == IfNewer;

        /// <summary>
        /// If the condition variable is missing or empty, this returns Always; any other value is
        /// wrapped unchanged and is not checked against the three known values.
        /// </summary>
        public static DeploymentCondition From(Octostache.VariableDictionary variables)
        {
            var deploymentConditionValue =
                variables.Get(SpecialVariables.Action.DeployRelease.DeploymentCondition);

            return !string.IsNullOrEmpty(deploymentConditionValue)
                ? new DeploymentCondition(deploymentConditionValue)
                : Always;
        }
    }
}
