/*
 * Orders properties by source position. The compiler fills the order argument with the attribute's
 * line number, and CompareTo compares those numbers, rejecting any other type.
 */
using System;
using System.Runtime.CompilerServices;

namespace Octopus.Core.RelationalStorage.Indexes;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class OrderAttribute : Attribute, IComparable
{
    public OrderAttribute([CallerLineNumber] int order = default) => Order = order;

    int Order { get; }

    public int CompareTo(object? obj)
    {
        if (obj is not OrderAttribute orderAttribute)
        {
            throw new ArgumentException();
        }

        return Order.CompareTo(orderAttribute.Order);
    }
}
