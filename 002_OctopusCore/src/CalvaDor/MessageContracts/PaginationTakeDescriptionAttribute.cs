using System;
using System.ComponentModel;

namespace CalvaDor.MessageContracts;

/// <summary>
/// Describes a page's take property for the API documentation, with the page size the handler
/// uses when the value is left out, when it has one.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PaginationTakeDescriptionAttribute : DescriptionAttribute
{
    public PaginationTakeDescriptionAttribute() : base("The number of items to return in the page.")
    {
    }

    public PaginationTakeDescriptionAttribute(int defaultTake) : base($"The number of items to return in the page. Defaults to {defaultTake}.")
    {
        DefaultTake = defaultTake;
    }

    public int? DefaultTake { get; }
}
