// Stand-in for the Octopus.Versioning library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Octopus.Versioning.Octopus;

public interface ISemanticVersionUtils
{
    /// <summary>The pre-release label that follows <paramref name="release"/>: its last number plus one ("beta.4" gives "beta.5", "beta" gives "beta1").</summary>
    string IncrementRelease(string release);
}

public class SemanticVersionUtils : ISemanticVersionUtils
{
    static readonly Regex TrailingNumber = new(@"(?<number>\d+)(?<tail>\D*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public string IncrementRelease(string release)
    {
        if (string.IsNullOrEmpty(release)) return release;
        var match = TrailingNumber.Match(release);
        if (!match.Success || match.Groups["tail"].Length > 0) return release + "1";
        var digits = match.Groups["number"].Value;
        var next = (System.Numerics.BigInteger.Parse(digits, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits.Length, '0');
        return release[..match.Groups["number"].Index] + next;
    }
}
