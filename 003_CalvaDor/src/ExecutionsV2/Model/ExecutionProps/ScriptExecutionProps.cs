/*
 * Bundles the static process data, instance environment, service message props, feature toggles
 * and task log that a script execution is given.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record ScriptExecutionProps(
    ProcessStaticData ProcessStaticData,
    OctopusInstanceEnvironment OctopusInstanceEnvironment,
    ServiceMessageProps ServiceMessageProps,
    ExecutionFeatureToggles ExecutionFeatureToggles,
    ITaskLog TaskLog);
