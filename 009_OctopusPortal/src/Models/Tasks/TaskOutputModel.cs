/*
 * Decodes a task's stored log attachment into either a structured activity tree or plain text. A
 * null attachment yields a model with both properties left null.
 */
using System.IO;
using System.IO.Compression;
using Octopus.Shared.Activities;
using Raven.Abstractions.Data;
using Raven.Json.Linq;

namespace Octopus.Portal.Models.Tasks
{
    public class TaskOutputModel
    {
        public ActivityElement ActivityLog { get; set; }
        public string PlainTextLog { get; set; }
    }

    public class TaskOutputModelBuilder
    {
        public TaskOutputModel CreateFrom(Attachment attachment)
        {
            var model = new TaskOutputModel();

            if (attachment == null)
                return model;

            // An attachment whose ContentType metadata is text/xml is parsed as an activity log.
            // Every other content type is read through a GZipStream as compressed text.
            if (attachment.Metadata.Value<string>("ContentType") == "text/xml")
            {
                model.ActivityLog = ActivitySerializer.Deserialize(attachment.Data());
            }
            else
            {
                // Disposing the reader closes the gzip stream and the attachment data stream
                // beneath it.
                using (var gZipStream = new GZipStream(attachment.Data(), CompressionMode.Decompress))
                using (var streamReader = new StreamReader(gZipStream))
                {
                    model.PlainTextLog = streamReader.ReadToEnd();
                }
            }

            return model;
        }
    }
}
