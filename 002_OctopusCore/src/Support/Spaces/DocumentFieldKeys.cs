namespace Octopus.Core.Support.Spaces;

/// <summary>
/// Column lengths shared by the space document maps; the name length equals Space.NameMaxLength.
/// </summary>
public static class DocumentFieldKeys
{
    public const int NameMaxLength = 50;
}
