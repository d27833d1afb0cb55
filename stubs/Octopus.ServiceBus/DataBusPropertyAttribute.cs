// Stand-in for the Octopus.ServiceBus.Abstractions library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.ServiceBus.Abstractions;

/// <summary>
/// Marks a message property whose value travels through the data bus (the claim check) instead of
/// in the message body; the endpoint's conventions and the expiry behaviour look for it.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class DataBusPropertyAttribute : Attribute
{
}
