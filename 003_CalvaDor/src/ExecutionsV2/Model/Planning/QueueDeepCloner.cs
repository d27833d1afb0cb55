/*
 * Builds a new queue holding a deep clone of each item, in the original dequeue order.
 */
using Octopus.Data.Model.Cloning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class QueueDeepCloner<T> : IDeepCloner<Queue<T>> where T: IDeepCloneable<T>
{
    public static Queue<T> DeepClone(Queue<T> input)
        => new (input.Select(item => item.DeepClone()));
}
