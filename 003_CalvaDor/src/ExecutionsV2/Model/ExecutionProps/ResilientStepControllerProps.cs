/*
 * Immutable record of the instance data, container services, static data and feature toggles that
 * a resilient step controller runs with.
 */
using CalvaDor.ExecutionsV2.Services;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record ResilientStepControllerProps(OctopusInstanceData OctopusInstanceData, ServicesResolvedFromContainer ServicesResolvedFromContainer, ProcessStaticData ProcessStaticData, ExecutionFeatureToggles ExecutionFeatureToggles);
