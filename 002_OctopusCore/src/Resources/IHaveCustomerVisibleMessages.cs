/*
 * Lets a type expose a collection of messages that are shown to customers.
 */
namespace Octopus.Core.Resources
{
    public interface IHaveCustomerVisibleMessages
    {
        MessageCollection Messages { get; }
    }
}
