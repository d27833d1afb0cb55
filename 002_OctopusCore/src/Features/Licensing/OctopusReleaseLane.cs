/*
 * Two release lanes; FastLane comes first, so it is the default.
 */
namespace Octopus.Core.Features.Licensing
{
    public enum OctopusReleaseLane
    {
        FastLane,
        SlowLane
    }
}
