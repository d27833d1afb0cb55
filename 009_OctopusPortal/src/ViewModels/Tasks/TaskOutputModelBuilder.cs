/*
 * Reads a task's output attachment into a model. A missing attachment gives an empty model. An
 * attachment with content type "text/xml" is parsed into an activity tree. Anything else is read
 * as gzip-compressed text, so only one of the two properties gets set.
 */
using System.IO;
using System.IO.Compression;
using Octopus.Shared.Activities;
using Raven.Abstractions.Data;
using Raven.Json.Linq;

namespace Octopus.Portal.ViewModels.Tasks
{
    public class TaskOutputModelBuilder
    {
        public TaskOutputModel CreateFrom(Attachment attachment)
        {
            var model = new TaskOutputModel();

            if (attachment == null)
                return model;

            if (attachment.Metadata.Value<string>("ContentType") == "text/xml")
            {
                model.ActivityLog = ActivitySerializer.Deserialize(attachment.Data());
            }
            else
            {
                using (var gzipStream = new GZipStream(attachment.Data(), CompressionMode.Decompress))
                using (var reader = new StreamReader(gzipStream))
                {
                    model.PlainTextLog = reader.ReadToEnd();
                }
            }

            return model;
        }
    }
}
