/*
 * Exposes the name that a server task command carries.
 */
namespace Octopus.Core.Features.ServerTasks.Create.MessageContracts;

public interface INamedServerTaskCommand
{
    string Name { get; }
}
