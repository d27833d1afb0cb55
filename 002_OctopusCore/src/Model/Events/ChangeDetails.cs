/*
 * Holds the JSON change data for an event: an optional document-context object and an optional
 * array of differences. Both text output and deep cloning go through EventSerializer. A separate
 * cloner gives message-reference lists their own copy.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.EventRetention;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Events
{
    public class ChangeDetails: IDeepCloneable<ChangeDetails>
    {
        public override string ToString()
        {
            return EventSerializer.Instance.SerializeToIndentedString(this);
        }

        public JObject? DocumentContext { get; set; }

        public JArray? Differences { get; set; }
        

        public ChangeDetails DeepClone()
        {
            return EventSerializer.Instance.Clone(this);
        }
    }

    // allow cloning of old records or events
    class EventMessageReferencesCloner : IDeepCloner<List<Octopus.Core.Resources.EventReference>>
    {
        /// <summary>
        /// ToList makes a new list holding the same elements, so adding to or removing from the
        /// clone leaves the input list unchanged.
        /// </summary>
        public static List<Octopus.Core.Resources.EventReference> DeepClone(List<Octopus.Core.Resources.EventReference> input)
        {
            return input.ToList();
        }
    }
}
