/*
 * Turns a diff list into HTML in the list's order. Each fragment's text is escaped and its line
 * breaks become <br> tags. The fragment is then wrapped by its operation in a styled del, a styled
 * ins or a plain span.
 */
using System.Text;
using Octopus.Shared.Internals.DiffMatchPatch;

namespace Octopus.Core.Auditing;

public static class GoogleDiffMatchPatchExtensionMethods
{
    /// <summary>
    /// Used for displaying easier to read diffs.
    /// </summary>
    public static string diff_prettyHtmlCustom(this GoogleDiffMatchPatch diffEngine, List<Diff> diffs)
    {
        var html = new StringBuilder();
        foreach (var aDiff in diffs)
        {
            // & is replaced first so the entities made by later replacements are not escaped
            // again. \r\n is replaced before \n so a Windows line break becomes one <br> with no
            // stray carriage return left in the text.
            var text = aDiff.Text.Replace("&", "&amp;").Replace("<", "&lt;")
                .Replace(">", "&gt;").Replace("\r\n", "<br>").Replace("\n", "<br>");

            switch (aDiff.Operation)
            {
                case Operation.DELETE:
                    html.Append("<del style=\"background:#ffe6e6;\">").Append(text).Append("</del>");
                    break;
                case Operation.INSERT:
                    html.Append("<ins style=\"background:#e6ffe6;\">").Append(text).Append("</ins>");
                    break;
                case Operation.EQUAL:
                    html.Append("<span>").Append(text).Append("</span>");
                    break;
            }
        }

        return html.ToString();
    }
}
