/*
 * Reads the whole request body as text and returns, as JSON, the zero-based positions of the
 * characters that IsNonPrintable flags. An empty body returns an empty array.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class CheckForNonPrintableCharsAction : CustomActionResponder<CheckForNonPrintableCharsAction>
    {
        static readonly OctopusJsonRegistration<IEnumerable<int>> resultRegistration = RegisterReturnedResponse<IEnumerable<int>>(HttpStatusCode.OK);

        protected override IResponseProvider ExecuteRegistered()
        {
            string input;
            using (var reader = new StreamReader(Request.Body))
            {   
                input = reader.ReadToEnd();
            }

            var nonPrintableIndexes = new List<int>();
            // Positions count UTF-16 code units, so a character outside the basic plane takes up
            // two positions.
            for (int i = 0; i < input.Length; i++)
            {
                if (IsNonPrintable(input[i]))
                {
                    nonPrintableIndexes.Add(i);
                }
            }

            return resultRegistration.ReturnOctopusJson(this, nonPrintableIndexes.ToArray());
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.None; }
        }

        public static bool IsNonPrintable(char c)
        {
            switch (CharUnicodeInfo.GetUnicodeCategory(c))
            {
                case UnicodeCategory.Control:
                    // Control characters other than line feed and carriage return are flagged, so
                    // a tab counts: for "a\tb" the result is [1].
                    return !((c == '\n') || (c == '\r'));
                case UnicodeCategory.LineSeparator:
                case UnicodeCategory.ParagraphSeparator:
                // Line and paragraph separators and format characters, such as zero-width joiners,
                // do not render as visible glyphs, so they are flagged as well.
                case UnicodeCategory.Format:
                    return true;
                default:
                    return false;
            }
        }
    }
}
