// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Text;

namespace Octopus.Ocl.Namers;

/// <summary>
/// "DeploymentProcess" becomes "deployment_process", "HTTPServer" "http_server", "Version2Mask"
/// "version2_mask": a word starts at a capital that follows a small letter or a digit, or that
/// follows a capital and comes before a small letter.
/// </summary>
public class SnakeCaseOclNamer : IOclNamer
{
    public string FormatName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        var builder = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                var previous = i > 0 ? name[i - 1] : '\0';
                var next = i + 1 < name.Length ? name[i + 1] : '\0';
                var startsWord = i > 0 && previous != '_' &&
                                 (char.IsLower(previous) || char.IsDigit(previous) || (char.IsUpper(previous) && char.IsLower(next)));
                if (startsWord)
                    builder.Append('_');
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }
}
