/*
 * Reads legacy task logs stored as Raven attachments into a view model. When an attachment's
 * ContentType metadata is "text/xml", it is gunzipped and deserialized into a tree of activity
 * elements, and missing ids are filled in. Any other attachment is gunzipped as plain text. A
 * missing attachment or any read failure becomes an explanatory message in PlainTextLog, so the
 * builder returns a model instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Raven.Abstractions.Data;

namespace CalvaDor.Legacy.TaskOutput
{
    [XmlRoot("activity")]
    public class LegacyActivityElement
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("tag")]
        public string Tag { get; set; }

        [XmlAttribute("status")]
        public LegacyActivityStatus Status { get; set; }

        [XmlElement("log")]
        public string Log { get; set; }

        [XmlElement("error")]
        public string Error { get; set; }

        [XmlElement("activity")]
        public LegacyActivityElement[] Children { get; set; }

        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Deep copy: children are cloned recursively, so editing the copy's tree leaves the
        /// original untouched.
        /// </summary>
        public LegacyActivityElement Clone()
        {
            var result = new LegacyActivityElement();
            result.Name = Name;
            result.Tag = Tag;
            result.Status = Status;
            result.Log = Log;
            result.Error = Error;
            if (Children != null)
                result.Children = Children.Select(c => c.Clone()).ToArray();
            result.Id = Id;
            return result;
        }

        /// <summary>
        /// Searches depth-first, checking this node before its children and the children in order,
        /// and returns the first case-insensitive tag match; null means no node carries the tag.
        /// </summary>
        public LegacyActivityStatus? GetStatusForTag(string tag)
        {
            var isMatch = string.Equals(Tag, tag, StringComparison.InvariantCultureIgnoreCase);
            if (isMatch) return Status;
            if (Children == null) return null;
            foreach (var child in Children)
            {
                var found = child.GetStatusForTag(tag);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class LegacyActivitySerializer
    {
        public static LegacyActivityElement Deserialize(Stream serialized)
        {
            using (var gzipStream = new GZipStream(serialized, CompressionMode.Decompress))
            {
                using (var streamReader = new System.IO.StreamReader(gzipStream))
                {
					using (var reader = new XmlTextReader(streamReader))
					{
						// With no resolver, external entities and DTD references are not fetched
						// while reading.
						reader.XmlResolver = null;
						var xs = new XmlSerializer(typeof(LegacyActivityElement));
						var result = (LegacyActivityElement)xs.Deserialize(reader);
						var currentId = 1;
						AssignId(result, ref currentId);
						return result;
					}
                }
            }
        }

        /// <summary>
        /// Numbers, in pre-order, each node whose id is absent or "0", using a shared counter that
        /// starts at 1. For example, a root without an id whose two children have ids "5" and null
        /// ends up with ids "1", "5" and "2".
        /// </summary>
        static void AssignId(LegacyActivityElement result, ref int i)
        {
            if (result.Id == null || result.Id == "0")
            {
                result.Id = i.ToString(CultureInfo.InvariantCulture);
                i++;
            }
            if (result.Children == null) return;
            foreach (var child in result.Children)
            {
                AssignId(child, ref i);
            }
        }
    }

    public class LegacyTaskOutputModel
    {
        public LegacyActivityElement ActivityLog { get; set; }

        public string PlainTextLog { get; set; }
    }

    static class LegacyTaskOutputModelBuilder
    {
        public static LegacyTaskOutputModel CreateFrom(Attachment attachment)
        {
            var model = new LegacyTaskOutputModel();
            if (attachment == null)
            {
                model.PlainTextLog = "No log was recorded.";
                return model;
            }
            try
            {
                // Only the exact value "text/xml" selects the XML path; every other content type
                // is treated as gzip-compressed text.
                if (attachment.Metadata.Value<string>("ContentType") == "text/xml")
                {
                    model.ActivityLog = LegacyActivitySerializer.Deserialize(attachment.Data());
                }
                else
                {
                    using (var gzipStream = new GZipStream(attachment.Data(), CompressionMode.Decompress))
                    {
                        using (var streamReader = new StreamReader(gzipStream))
                        {
                            model.PlainTextLog = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception's full text, including its stack trace, is shown in place of the
                // log instead of propagating.
                model.PlainTextLog = "The log could not be read: " + ex;
            }
            return model;
        }
    }
}
