/*
 * Implements the resource contract directly, not through a base class. The null! initializers
 * leave every property null until it is set.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public class TaskTypeResource : IResource<string>, INamedResource
{
    public string Name { get; set; } = null!;
    public string Id { get; set; } = null!;
    public LinkCollection Links { get; set; } = null!;
}
