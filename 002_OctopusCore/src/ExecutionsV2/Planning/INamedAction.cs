/*
 * Exposes an action's id and name.
 */
namespace Octopus.Core.ExecutionsV2.Planning;

public interface INamedAction
{
    public string Id { get; }
    public string Name { get; }
}
