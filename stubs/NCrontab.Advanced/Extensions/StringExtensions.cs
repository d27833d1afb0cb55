// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
namespace NCrontab.Advanced.Extensions;

public static class StringExtensions
{
    public static bool IsNullOrWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value);
}
