using System;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Attributes;

/// <summary>
/// The value must be usable as one segment of a path (it names a file or folder): no slashes,
/// not "." or "..", and no characters that a file name cannot hold. A missing value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PathSegmentAttribute : ValidationAttribute
{
    static readonly char[] InvalidCharacters = { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '\0' };

    public PathSegmentAttribute() : base("{0} cannot contain slashes or any of the characters : * ? \" < > |, and cannot be '.' or '..'.")
    {
    }

    public override bool IsValid(object? value)
    {
        if (value is null) return true;
        if (value is not string segment) return false;
        return segment != "." && segment != ".." && segment.IndexOfAny(InvalidCharacters) < 0;
    }
}
