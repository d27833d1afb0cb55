/*
 * Holds the shared data that a resilient task controller needs and derives the narrower props
 * handed on to step controllers.
 */
using CalvaDor.ExecutionsV2.Services;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record ResilientExecutionTaskControllerServiceProps(
    OctopusInstanceData OctopusInstanceData,
    ServicesResolvedFromContainer ServicesResolvedFromContainer,
    ProcessStaticData ProcessStaticData,
    ExecutionFeatureToggles ExecutionFeatureToggles
)
{
    /// <summary>
    /// Passes the four values through unchanged, in the order of the step props' parameters.
    /// </summary>
    public ResilientStepControllerProps CreateResilientStepControllerProps()
    {
        return new ResilientStepControllerProps(OctopusInstanceData, ServicesResolvedFromContainer, ProcessStaticData, ExecutionFeatureToggles);
    }
}
