using System;
using System.ComponentModel;

namespace CalvaDor.MessageContracts;

/// <summary>
/// Describes a page's skip property for the API documentation.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PaginationSkipDescriptionAttribute : DescriptionAttribute
{
    public PaginationSkipDescriptionAttribute() : base("The number of items to skip before the page starts.")
    {
    }
}
