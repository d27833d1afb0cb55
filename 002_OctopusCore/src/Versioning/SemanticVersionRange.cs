using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Versioning;

/// <summary>
/// Semver version range with inclusive/exclusive lower/upper bounds
/// </summary>
public class SemanticVersionRange : IEquatable<SemanticVersionRange>
{
    /// <summary>
    /// The raw flags keep what the constructor was given; the public IsMinInclusive and
    /// IsMaxInclusive report false whenever the matching bound is missing.
    /// </summary>
    private readonly bool isMaxInclusive;
    private readonly bool isMinInclusive;

    /// <summary>
    /// Construct a version with an inclusive minimum of the given version.
    /// </summary>
    /// <param name="minVersion">Minimum version</param>
    public SemanticVersionRange(SemanticVersion minVersion) : this(minVersion, true, null!, false)
    {
    }

    /// <summary>
    /// Construct a new Semantic Version range with the various possible bounds.
    /// </summary>
    /// <param name="minVersion">Min version (can be null)</param>
    /// <param name="includeMinVersion">True if the minimum version is an inclusive bound (and false otherwise).</param>
    /// <param name="maxVersion">Max version (can be null)</param>
    /// <param name="includeMaxVersion">True if the maximum version is an inclusive bound (and false otherwise).</param>
    /// <param name="originalString">The original pre-parsed string from which this range was created</param>
    /// <param name="floatRange">If the original string was parsed as a float range, this represents it. It does not indicate a floating range.</param>
    public SemanticVersionRange(SemanticVersion minVersion = null, bool includeMinVersion = true, SemanticVersion maxVersion = null, bool includeMaxVersion = false, string originalString = null, FloatRange floatRange = null)
    {
        MinVersion = minVersion;
        MaxVersion = maxVersion;
        isMinInclusive = includeMinVersion;
        isMaxInclusive = includeMaxVersion;
        OriginalString = originalString;
        Float = floatRange;
    }

    [MemberNotNullWhen(true, nameof(MinVersion))]
    public bool HasLowerBound => MinVersion != null;

    [MemberNotNullWhen(true, nameof(MaxVersion))]
    public bool HasUpperBound => MaxVersion != null;

    /// <summary>
    /// An absent lower bound is never inclusive, so "(" is written for it and equality ignores the
    /// stored flag.
    /// </summary>
    [MemberNotNullWhen(true, nameof(MinVersion))]
    public bool IsMinInclusive => HasLowerBound && isMinInclusive;

    [MemberNotNullWhen(true, nameof(MaxVersion))]
    public bool IsMaxInclusive => HasUpperBound && isMaxInclusive;

    public SemanticVersion? MaxVersion { get; }

    public SemanticVersion? MinVersion { get; }

    public string OriginalString { get; }

    /// <summary>
    /// Any floats that we set on this version range. If this range is not parsed as a float version range, this will be null
    /// </summary>
    public FloatRange Float { get; }

    /// <summary>
    /// True if the range is parsed from a floating range (For example, 1.*) and is floating. See <seealso href="https://docs.microsoft.com/en-us/nuget/create-packages/dependency-versions#floating-versions"/>
    /// </summary>
    public bool IsFloating => Float != null && (Float.FloatBehavior != FloatBehavior.NoFloat);

    /// <summary>
    /// Parses a version range from a string.
    /// </summary>
    /// <param name="value">String value to parse.</param>
    /// <returns>Parsed VersionRange object.</returns>
    /// <exception cref="System.ArgumentNullException"><paramref name="value"/> is null.</exception>
    /// <exception cref="System.ArgumentException">value does not contain a valid string representation of a semantic version range.</exception>
    public static SemanticVersionRange Parse(string value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (TryParse(value, out var versionInfo) == false)
        {
            throw new ArgumentException("'" + value + "' is not a valid version string.");
        }

        return versionInfo;
    }

    /// <summary>
    /// Parses a version range from a string.
    /// </summary>
    /// <param name="value">String value to parse.</param>
    /// <param name="versionRange">Parsed VersionRange object.</param>
    /// <returns>true if the value was parsed successfully; otherwise, false.</returns>
    public static bool TryParse(string? value, [NotNullWhen(true)] out SemanticVersionRange? versionRange)
    {
        return TryParse(value, true, out versionRange);
    }

    /// <summary>
    /// Parses a version range from a string.
    /// </summary>
    /// <param name="value">String value to parse.</param>
    /// <param name="allowFloating">If floating is enabled)</param>
    /// <param name="versionRange">Parsed VersionRange object.</param>
    /// <returns>true if the value was parsed successfully; otherwise, false.</returns>
    public static bool TryParse(string? value, bool allowFloating, [NotNullWhen(true)] out SemanticVersionRange? versionRange)
    {
        versionRange = null;

        if (value == null)
        {
            return false;
        }

        // empty or whitespace ranges are not acceptable
        var original = value;
        value = value.Trim();

        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        var valueChars = value.ToCharArray();

        // * is acceptable as a floating range
        if (allowFloating && valueChars.Length == 1 && valueChars[0] == '*')
        {
            // A lone "*" becomes an inclusive lower bound of 0.0.0 with no upper bound, and the
            // float range does the actual matching.
            versionRange = new SemanticVersionRange(new SemanticVersion(0, 0, 0), true, null, true, original, FloatRange.Parse(value));
            return true;
        }

        string? left = null;
        string? right = null;
        // The value was trimmed and checked for emptiness above, so both indexes exist even for a
        // one-character string.
        var leftChar = valueChars[0];
        var rightChar = valueChars[^1];

        var leftInclusive = false;
        var rightInclusive = false;

        if (leftChar == '(' || leftChar == '[')
        {
            switch (leftChar)
            {
                case '(':
                    leftInclusive = false;
                    break;
                case '[':
                    leftInclusive = true;
                    break;
                default:
                    return false;
            }

            // Once the string opens with a bracket, it must also close with one; "[1.0.0" is
            // rejected here.
            switch (rightChar)
            {
                case ')':
                    rightInclusive = false;
                    break;
                case ']':
                    rightInclusive = true;
                    break;
                default:
                    return false;
            }

            value = value[1..^1];
            var split = value.Split(',');


            // More than one comma, as in "[1,2,3]", is rejected.
            if (split.Length > 2)
            {
                return false;
            }

            var allEmpty = true;
            for (var i = 0; i < split.Length; i++)
            {
                if (!string.IsNullOrEmpty(split[i]))
                {
                    allEmpty = false;
                    break;
                }
            }

            // ( ) fails, but (,) and [,] are allowed
            if (allEmpty)
            {
                return false;
            }

            // single without inclusive bounds (1.0.0], [1.0.0), (1.0.0) fails
            if (split.Length == 1 && !(leftInclusive && rightInclusive))
            {
                return false;
            }

            if (split.Length == 1)
            {
                left = split[0];
                right = split[0];
            }
            else
            {
                left = split[0];
                right = split[1];
            }
        }
        else
        {
            // a bare version is an inclusive minimum
            leftInclusive = true;
            // With no brackets there is no upper bound, so right stays null and "1.0.0" means ">=
            // 1.0.0".
            left = value;
        }

        SemanticVersion leftVersion = null!;
        SemanticVersion rightVersion = null!;
        FloatRange floatRange = default!;

        if (!string.IsNullOrWhiteSpace(left))
        {
            // Only the lower side may float; a "*" on the right fails version parsing and the
            // whole range is rejected.
            if (allowFloating && left.Contains('*', StringComparison.Ordinal))
            {
                // A float with no minimum version gives no lower bound to store, so it is
                // rejected.
                if (FloatRange.TryParse(left, out floatRange) && floatRange.HasMinVersion)
                {
                    leftVersion = floatRange.MinVersion;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                leftVersion = SemVerFactory.TryCreateVersion(left);

                if (leftVersion == null)
                {
                    return false;
                }

                // Build metadata is dropped so that ranges differing only by metadata compare,
                // print and hash the same.
                leftVersion = StripMetadata(leftVersion!);
            }
        }

        if (!string.IsNullOrWhiteSpace(right))
        {
            rightVersion = SemVerFactory.TryCreateVersion(right);

            if (rightVersion == null)
            {
                return false;
            }

            rightVersion = StripMetadata(rightVersion);
        }

        // check for alphabetically lowest range
        if (leftVersion != null && rightVersion != null)
        {
            // Pre-release labels take part in this comparison but metadata does not, so
            // "[2.0.0,1.0.0]" fails.
            var compare = leftVersion.CompareTo(rightVersion, VersionComparison.VersionRelease);

            if (compare > 0)
            {
                return false;
            }

            // Equal ends with mixed brackets, as in "[1.0.0,1.0.0)", describe an empty range and
            // are rejected. "(1.0.0,1.0.0)" passes this check.
            if (compare == 0 && leftInclusive ^ rightInclusive) // logical XOR
            {
                return false;
            }
        }

        versionRange = new SemanticVersionRange(leftVersion, leftInclusive, rightVersion, rightInclusive, original, floatRange);

        return true;
    }

    /// <summary>
    /// Determines if the specified version satisfies the bounds of this range.
    /// </summary>
    /// <param name="version">Version to check.</param>
    /// <returns>true if version is contained within the range; otherwise, false.</returns>
    public bool Satisfies(IVersion version, VersionComparison versionComparison = VersionComparison.VersionRelease)
    {
        // Release and metadata are sanitized first, so any IVersion can be compared as a semver
        // value.
        return Satisfies(IVersionToSemanticVersionConverter.ToSanitizedSemanticVersion(version), new VersionComparer(versionComparison));
    }

    /// <summary>
    /// Determines if the version range's bounds are satisfied by the given version
    /// using the corresponding comparer.
    /// </summary>
    public bool Satisfies(SemanticVersion version, IVersionComparer comparer)
    {
        if (version == null)
        {
            throw new ArgumentNullException(nameof(version));
        }

        if (comparer == null)
        {
            throw new ArgumentNullException(nameof(comparer));
        }

        // A floating range is matched only by its float; the min and max bounds are not consulted.
        if (IsFloating)
        {
            return Float!.Satisfies(version);
        }

        if (HasLowerBound)
        {
            // A positive result means the minimum is above the version. An exclusive minimum also
            // rejects equality, so it checks >= 0.
            var comparisonResult = comparer.Compare(MinVersion, version);

            if (IsMinInclusive && comparisonResult > 0)
            {
                return false;
            }

            if (!IsMinInclusive && comparisonResult >= 0)
            {
                return false;
            }
        }

        if (HasUpperBound)
        {
            var comparisonResult = comparer.Compare(MaxVersion, version);

            if (IsMaxInclusive && comparisonResult < 0)
            {
                return false;
            }

            if (!IsMaxInclusive && comparisonResult <= 0)
            {
                return false;
            }
        }

        return true;
    }

    public override string ToString()
    {
        // Make sure the value is normalized when we put it in logs
        return ToNormalizedString();
    }

    /// <summary>
    /// The normalized version of the range is returned. This includes the minimal
    /// parenthesis and normalizes 4 version numbers if legacy versions are used.
    /// </summary>
    public string ToNormalizedString()
    {
        var builder = new StringBuilder();

        // Only the lower end is written in its float form; the upper end is always written as a
        // plain version.
        builder.Append(HasLowerBound && IsMinInclusive ? '[' : '(');

        if (HasLowerBound)
        {
            if (IsFloating)
            {
                Float?.ToString(builder);
            }
            else
            {
                AppendNormalized(builder, MinVersion);
            }
        }

        // This separator is always written, so even an exact range prints as "[1.0.0, 1.0.0]".
        builder.Append(", ");

        if (HasUpperBound)
        {
            AppendNormalized(builder, MaxVersion);
        }

        builder.Append(HasUpperBound && IsMaxInclusive ? ']' : ')');

        return builder.ToString();
    }

    internal static void AppendNormalized(StringBuilder builder, SemanticVersion version)
    {
        builder.AppendInt(version.Major);
        builder.Append('.');
        builder.AppendInt(version.Minor);
        builder.Append('.');
        builder.AppendInt(version.Patch);

        // Legacy versions get a fourth part, for example 1.2.3.4.
        if (version.IsLegacyVersion)
        {
            builder.Append('.');
            builder.AppendInt(version.Version.Revision);
        }

        if (version.IsPrerelease)
        {
            builder.Append('-');
            builder.Append(version.Release);
        }
    }

    /// <summary>
    /// SemanticVersion structs implement IsLegacyVersion in such a way that it returns true even when there is no 4th position
    /// specified. VersionRanges were implemented to strip metadata in this case. The test cases call for that.
    /// </summary>
    private static SemanticVersion StripMetadata(SemanticVersion version)
    {
        if (string.IsNullOrEmpty(version.Metadata))
        {
            return version;
        }

        // This rebuilds the version from major, minor, patch and release only; the metadata is the
        // part that goes.
        return new SemanticVersion(version.Major, version.Minor, version.Patch, version.Release);
    }

    #region Equals

    public bool Equals(SemanticVersionRange? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Versions are compared by number and release, ignoring metadata, to match how GetHashCode
        // hashes them.
        var comparer = VersionComparer.VersionRelease;

        if (IsMinInclusive != other.IsMinInclusive
            || IsMaxInclusive != other.IsMaxInclusive
            || !comparer.Equals(MinVersion, other.MinVersion)
            || !comparer.Equals(MaxVersion, other.MaxVersion))
        {
            return false;
        }

        // OriginalString is left out, so "1.0" and "1.0.0" can be equal.
        return IsFloating == other.IsFloating &&
               (Float == null && other.Float == null || (Float != null && other.Float != null) && Float.Equals(other.Float));
    }
    public override bool Equals(object? obj)
    {
        return Equals(obj as SemanticVersionRange);
    }

    public override int GetHashCode()
    {
        var comparer = VersionComparer.VersionRelease;

        var hashCode = HashCode.Combine(
            IsMinInclusive,
            IsMaxInclusive,
            MinVersion != null ? comparer.GetHashCode(MinVersion) : 0,
            MaxVersion != null ? comparer.GetHashCode(MaxVersion) : 0,
            Float?.GetHashCode() ?? 0);
        return hashCode;
    }

    #endregion
}
