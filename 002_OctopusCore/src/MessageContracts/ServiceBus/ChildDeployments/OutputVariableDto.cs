using Octopus.Variables;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// An output variable of a child deployment, named as the parent sees it
/// (Octopus.Action[..].Deployment[index].Name), with its value and whether it is sensitive.
/// </summary>
public record OutputVariableDto(string Name, PropertyValue Value);
