/*
 * Streams deployment history rows into an indented UTF-8 XML document, with one Deployment element
 * per row under a Deployments root. Rows are pulled asynchronously while the document is written,
 * so the source query runs during WriteTo rather than in the constructor. The writer over the
 * stream is flushed but never closed, so the caller keeps ownership of the stream and must dispose
 * it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Reporting
{
    public class DeploymentXmlReportWriter : IDeploymentXmlReportWriter
    {
        private readonly IAsyncEnumerable<DeploymentHistory> reportData;

        public DeploymentXmlReportWriter(IAsyncEnumerable<DeploymentHistory> reportData)
        {
            this.reportData = reportData;
        }

        public async Task WriteTo(Stream stream, CancellationToken cancellationToken)
        {
            var writer = new XmlTextWriter(stream, Encoding.UTF8)
            {
                Formatting = Formatting.Indented
            };

            writer.WriteStartDocument();
            writer.WriteStartElement("Deployments");
            // The xsi prefix is declared before the next attribute uses it, so that attribute's
            // prefix resolves to a namespace already bound on the root.
            writer.WriteAttributeString("xmlns", "xsi", null,
                "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null,
                "http://schemas.example/xml-schemas/deployments/v1.xsd");

            var deploymentCounter = 0;
            // Cancellation ends the loop by throwing, which skips the closing elements and leaves
            // the document unfinished in the stream.
            await foreach (var deployment in reportData.WithCancellation(cancellationToken))
            {
                writer.WriteStartElement("Deployment");
                writer.WriteElementString("DeploymentId", deployment.Id.Value);
                writer.WriteElementString("DeploymentName", deployment.DeploymentName);
                writer.WriteElementString("ProjectId", deployment.ProjectId.Value);
                writer.WriteElementString("ProjectName", deployment.ProjectName);
                writer.WriteElementString("ProjectSlug", deployment.ProjectSlug);
                // Null values, such as a missing tenant or channel, still produce the element, so
                // each Deployment carries the same set of children.
                writer.WriteElementString("TenantId", deployment.TenantId?.Value);
                writer.WriteElementString("TenantName", deployment.TenantName);
                writer.WriteElementString("ChannelId", deployment.ChannelId?.Value);
                writer.WriteElementString("ChannelName", deployment.ChannelName);
                writer.WriteElementString("EnvironmentId", deployment.EnvironmentId.Value);
                writer.WriteElementString("EnvironmentName", deployment.EnvironmentName);
                writer.WriteElementString("ReleaseId", deployment.ReleaseId.Value);
                writer.WriteElementString("ReleaseVersion", deployment.ReleaseVersion);
                writer.WriteElementString("TaskId", deployment.TaskId);
                writer.WriteElementString("TaskState", deployment.TaskState.ToString());
                // Timestamps use a fixed invariant format with no offset or fractional seconds, so
                // the output is the DateTimeOffset's own clock time and the offset is dropped.
                writer.WriteElementString("Created", deployment.Created.ToString("yyyy-MM-ddTHH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("QueueTime", deployment.QueueTime.ToString("yyyy-MM-ddTHH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("StartTime", deployment.StartTime?.ToString("yyyy-MM-ddTHH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("CompletedTime", deployment.CompletedTime?.ToString("yyyy-MM-ddTHH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteElementString("DurationSeconds", (deployment.DurationSeconds?.ToString() ?? string.Empty));
                writer.WriteElementString("DeployedBy", deployment.DeployedBy ?? string.Empty);
                writer.WriteEndElement();

                // The counter is incremented before the test, so with 2500 rows flushes happen
                // after the 1000th and 2000th rows, and the last 500 go out with the final Flush.
                if (++deploymentCounter % 1000 == 0) writer.Flush(); // Periodically flush to avoid using too much memory
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }
    }
}
