/*
 * Writes deployment history as an indented UTF-8 XML document with one Deployment element per row,
 * ordered by the Created column. ExecuteRegistered reads optional date, project and environment
 * values from the query string and makes a Where call for each one that was supplied. It then
 * wraps the unexecuted query in DeploymentsXmlResponse. The rows are streamed only when Nancy
 * invokes the Contents delegate to write the response body, and the output is flushed in batches
 * as it goes.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Nancy;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;
using Nevermore;
using Octopus.CoreUtilities;
using Octopus.Core.Model.Projects;
using Octopus.Core.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentsXmlResponder : CustomActionResponder<DeploymentsXmlResponder>
    {
        /// <summary>
        /// Registers the plain 200 status that carries the custom XML response.
        /// </summary>
        private static readonly StatusCodeRegistration resultRegistration = Responder<CustomActionResponseDescriptor<DeploymentsXmlResponder>>.RegisterResponse(HttpStatusCode.OK);

        private readonly IOctopusRelationalTransaction transaction;

        public DeploymentsXmlResponder(IOctopusRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Core.Resources.Permission ActionLevelPermission => Core.Resources.Permission.None; // Only dependent on project level permissions which we assume if caller has no global permission they have in a project

        protected override IResponseProvider ExecuteRegistered()
        {
            var fromStartTime = QueryStringDate("fromStartTime");
            var toStartTime = QueryStringDate("toStartTime");
            var fromCompletedTime = QueryStringDate("fromCompletedTime");
            var toCompletedTime = QueryStringDate("toCompletedTime");
            // SomeIfNotNullOrEmpty makes an empty projectId or environmentId count the same as an
            // absent one, so no Where call is made for it.
            var projectId = QueryString<string>("projectId", null).SomeIfNotNullOrEmpty();
            var environmentId = QueryString<string>("environmentId", null).SomeIfNotNullOrEmpty();

            var deployments = transaction.Query<DeploymentHistory>().OrderBy("Created");

            // Each Where call is made only when the matching query-string value is present.
            if (fromStartTime.Some()) deployments.Where(d => d.StartTime >= fromStartTime.Value);
            if (toStartTime.Some()) deployments.Where(d => d.StartTime <= toStartTime.Value);
            if (fromCompletedTime.Some()) deployments.Where(d => d.CompletedTime >= fromCompletedTime.Value);
            if (toCompletedTime.Some()) deployments.Where(d => d.CompletedTime <= toCompletedTime.Value);
            if (projectId.Some()) deployments.Where(d => d.ProjectId == projectId.Value);
            if (environmentId.Some()) deployments.Where(d => d.EnvironmentId == environmentId.Value);

            // The query builder is passed along as is. Rows are read in Contents, not here.
            return resultRegistration.Response(new DeploymentsXmlResponse(deployments));
        }

        private class DeploymentsXmlResponse : Response
        {
            public DeploymentsXmlResponse(IQueryBuilder<DeploymentHistory> deployments)
            {
                // The declared charset matches the Encoding.UTF8 given to the writer below.
                ContentType = "text/xml; charset=utf-8";
                Contents = s =>
                           {
                               // The writer writes straight to the response stream s, so the
                               // output is never held whole in memory.
                               var writer = new XmlTextWriter(s, Encoding.UTF8) { Formatting = Formatting.Indented };
                               writer.WriteStartDocument();
                               writer.WriteStartElement("Deployments");
                               // Declares the xsi prefix on the root element, so the next
                               // attribute can use it.
                               writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                               writer.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "http://schemas.example/xml-schemas/deployments/v1.xsd");

                               var count = 0;
                               foreach (var deployment in deployments.Stream())
                               {
                                   writer.WriteStartElement("Deployment");
                                   // Every Deployment element gets the same child elements in the
                                   // same order.
                                   writer.WriteElementString("DeploymentId", deployment.DeploymentId);
                                   writer.WriteElementString("DeploymentName", deployment.DeploymentName);
                                   writer.WriteElementString("ProjectId", deployment.ProjectId);
                                   writer.WriteElementString("ProjectName", deployment.ProjectName);
                                   writer.WriteElementString("ProjectSlug", deployment.ProjectSlug);
                                   writer.WriteElementString("TenantId", deployment.TenantId);
                                   writer.WriteElementString("TenantName", deployment.TenantName);
                                   writer.WriteElementString("ChannelId", deployment.ChannelId);
                                   writer.WriteElementString("ChannelName", deployment.ChannelName);
                                   writer.WriteElementString("EnvironmentId", deployment.EnvironmentId);
                                   writer.WriteElementString("EnvironmentName", deployment.EnvironmentName);
                                   writer.WriteElementString("ReleaseId", deployment.ReleaseId);
                                   writer.WriteElementString("ReleaseVersion", deployment.ReleaseVersion);
                                   writer.WriteElementString("TaskId", deployment.TaskId);
                                   writer.WriteElementString("TaskState", deployment.TaskState.ToString());
                                   // Timestamps use a fixed invariant-culture pattern with no
                                   // fractional seconds and no offset, so the output does not
                                   // depend on the server's culture.
                                   writer.WriteElementString("Created", deployment.Created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                                   writer.WriteElementString("QueueTime", deployment.QueueTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                                   // Null StartTime, CompletedTime, DurationSeconds and DeployedBy
                                   // are written as empty elements rather than being left out.
                                   writer.WriteElementString("StartTime", deployment.StartTime?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                                   writer.WriteElementString("CompletedTime", deployment.CompletedTime?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) ?? "");
                                   writer.WriteElementString("DurationSeconds", deployment.DurationSeconds?.ToString() ?? "");
                                   writer.WriteElementString("DeployedBy", deployment.DeployedBy ?? "");
                                   writer.WriteEndElement();

                                    // We want the stream to start flowing out ASAP, and we don't need to parse the XML after its consumed
                                    // So instead of autoflush we explicitly flush after every 1000 elements
                                    count++;
                                   // With 2,500 rows, flushes happen after the 1,000th and the
                                   // 2,000th; the last 500 are pushed out by the final Flush.
                                   if (count % 1000 == 0)
                                       writer.Flush();
                               }
                               // Closes the root element. With no rows, the document is an empty
                               // Deployments element carrying its two attributes.
                               writer.WriteEndElement();
                               writer.WriteEndDocument();
                               writer.Flush();
                           };
            }
        }
    }
}
