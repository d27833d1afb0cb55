/*
 * Lists the Docker action variable names, all taken from SpecialVariables.Action.Docker with no
 * string literals. They cover container run options: networking, added hosts, environment
 * variables, volumes, port mappings, restart policy, stop timeout, arguments and command. They
 * also cover the compose action type name and the removal selectors by environment, tenant,
 * release, step, custom tag or all.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredDockerVariables
{
    /// <summary>
    /// Every entry is a constant, so renaming a Docker special variable updates this list at
    /// compile time.
    /// </summary>
    public static string[] DockerVariablesToIgnore =
    {
        SpecialVariables.Action.Docker.DontRun,
        SpecialVariables.Action.Docker.NetworkType,
        SpecialVariables.Action.Docker.EnvVariable,
        SpecialVariables.Action.Docker.NetworkName,
        SpecialVariables.Action.Docker.NetworkContainer,
        SpecialVariables.Action.Docker.NetworkCustomDriver,
        SpecialVariables.Action.Docker.AddedHost,
        SpecialVariables.Action.Docker.NetworkAlias,
        SpecialVariables.Action.Docker.NetworkSubnet,
        SpecialVariables.Action.Docker.VolumeBindings,
        SpecialVariables.Action.Docker.VolumesFrom,
        SpecialVariables.Action.Docker.VolumeDriver,
        SpecialVariables.Action.Docker.PortMapping,
        SpecialVariables.Action.Docker.RestartPolicyMax,
        SpecialVariables.Action.Docker.RestartPolicy,
        SpecialVariables.Action.Docker.PortAutoMap,
        SpecialVariables.Action.Docker.ActionTypeNameForCompose,
        SpecialVariables.Action.Docker.RemoveByEnvironment,
        SpecialVariables.Action.Docker.RemoveByTenant,
        SpecialVariables.Action.Docker.RemoveByRelease,
        SpecialVariables.Action.Docker.RemoveSteps,
        SpecialVariables.Action.Docker.RemoveCustomTags,
        SpecialVariables.Action.Docker.RemoveAll,
        SpecialVariables.Action.Docker.Remove,
        SpecialVariables.Action.Docker.StopTimeout,
        SpecialVariables.Action.Docker.Args,
        SpecialVariables.Action.Docker.Command
    };
}
