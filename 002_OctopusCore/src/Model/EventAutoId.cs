/*
 * Holds a single settable long value named AutoId.
 */
namespace Octopus.Core.Model;

public class EventAutoId
{
    public long AutoId { get; set; }
}
