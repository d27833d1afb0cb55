/*
 * Holds a log document keyed by an id, and stamps each new instance with the current format tag.
 * Mask appends values to the sensitive list, so repeated calls accumulate entries.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLog : IDocument
    {
        const string CurrentFormat = "v2";

        public ActivityLog(string id)
        {
            Format = CurrentFormat;
            Id = id;
        }

        public string Id { get; protected set; }

        string INamed.Name
        {
            get { return "Log for " + Id; }
        }

        public string Format { get; set; }

        [Encrypted]
        public string[] SensitiveValues { get; set; }

        public void Mask(IList<string> sensitiveValues)
        {
            // Capacity is the sum of the existing and incoming counts, with a null array counted
            // as zero.
            var values = new List<string>((SensitiveValues == null ? 0 : SensitiveValues.Length) + sensitiveValues.Count);
            if (SensitiveValues != null)
                values.AddRange(SensitiveValues);
            // Only non-null entries longer than four characters are kept: "abcd" is dropped, and
            // "abcde" is added. Duplicates are not removed.
            values.AddRange(sensitiveValues.Where(s => s != null && s.Length > 4));

            SensitiveValues = values.ToArray();
        }
    }
}
