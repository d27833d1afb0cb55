/*
 * Pairs an option string with an integer count, both as settable properties.
 */
namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ExecutionContainerByOptionCount
    {
        public string Option { get; set; }
        public int Count { get; set; }
    }
}
