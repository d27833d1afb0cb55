namespace CalvaDor.MessageContracts;

/// <summary>
/// Column lengths for stored text. Slugs match the other slug columns (210); a commit is a full
/// SHA-1 or SHA-256 hash (at most 64 hexadecimal digits, as <c>GitCommit</c> reads one); names
/// follow the usual 200-character name limit. Free texts of a policy (description, violation
/// reason, scope and conditions) are not limited (nvarchar(max)).
/// </summary>
public static class LengthLimitConstants
{
    public const int SlugLength = 210;
    public const int GitRefLength = 255;
    public const int GitCommitLength = 64;
    public const int PolicyNameLength = 200;
    public const int PolicyDescriptionLength = int.MaxValue;
    public const int ViolationReasonLength = int.MaxValue;
    public const int PolicyScopeLength = int.MaxValue;
    public const int PolicyConditionsLength = int.MaxValue;
}
