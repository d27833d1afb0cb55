/*
 * Creates a space partitions definition without taking any inputs.
 */
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public interface ISpacePartitionsDefinitionFactory
    {
        SpacePartitionsDefinition CreateDefinition();
    }
}
