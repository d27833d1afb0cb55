using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Octopus.Core.Persistence;

/// <summary>
/// The throttling state that a "service is busy" error (number 40501) reports in its message as
/// "Code: N"; the low two bits of N give the throttling mode. Any other error is Unknown.
/// </summary>
public class ThrottlingCondition
{
    const int ServiceBusyErrorNumber = 40501;
    static readonly Regex CodeRegex = new(@"Code:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static readonly ThrottlingCondition Unknown = new(ThrottlingMode.Unknown);

    ThrottlingCondition(ThrottlingMode throttlingMode)
    {
        ThrottlingMode = throttlingMode;
    }

    public ThrottlingMode ThrottlingMode { get; }

    public bool IsUnknown => ThrottlingMode == ThrottlingMode.Unknown;

    public static ThrottlingCondition FromException(SqlException exception)
    {
        foreach (SqlError error in exception.Errors)
        {
            if (error.Number == ServiceBusyErrorNumber)
                return FromError(error);
        }

        return Unknown;
    }

    static ThrottlingCondition FromError(SqlError error)
    {
        var match = CodeRegex.Match(error.Message);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var code))
            return Unknown;

        return new ThrottlingCondition((ThrottlingMode)(code & 3));
    }

    public override string ToString() => $"Throttling mode: {ThrottlingMode}";
}
