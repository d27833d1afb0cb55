/*
 * Builds a human-readable audit event for a deployment, naming its project, release and target
 * environment. The caller must set Session before calling FormatAuditEvent, which loads the
 * release and project documents by id. Models that are not deployments and unhandled categories
 * yield null.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Projects;
using Raven.Client;
using Octopus.Platform.Web.Support;
using Octopus.Platform.Web.Api;
using Raven.Client.Linq;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Security;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// This rule audites deployments, describing the project, release and target of each deployment event.
    /// </summary>
    public class DeploymentAuditRule : ICustomAuditRule
    {
        /// <summary>
        /// Must be assigned before FormatAuditEvent runs, since both document loads go through it.
        /// </summary>
        public IDocumentSession Session { get; set; }
        public string Description { get { return null; } }       

        public EventBuilder FormatAuditEvent(object model, EventCategory category)
        {
            // The as-cast gives null for any other model type, so the rule declines it.
            var deployment = model as Deployment;

            if (deployment == null)
                return null;

            // Both loads run before the category switch, so they happen even when the result is
            // null.
            var release     = Session.LoadRequired<Release>(deployment.ReleaseId);
            var project     = Session.LoadRequired<Project>(deployment.ProjectId);
            // Strips the prefix, e.g. "Deploy to Production" becomes "Production"; a name without
            // it is kept whole.
            var environment = deployment.Name.Replace("Deploy to ", "");
            
            switch (category)
            {
                // Unspecified falls through, so it is reported as a Created event.
                case EventCategory.Unspecified:
                case EventCategory.Created:                    
                    return Event.Build(EventCategory.Created)
                        .Append("Deployed ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" to ")
                        .AppendReference(environment, deployment.Id);

                case EventCategory.Modified:
                    return Event.Build(EventCategory.Modified)
                        .Append("Modified deployment of ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" to ")
                        .AppendReference(environment, deployment.Id);

                case EventCategory.Deleted:
                    return Event.Build(EventCategory.Deleted)
                                    .Append("Deleted deployment of ")
                                    .AppendReference(project.Name, project.Id)
                                    .Append(" release ")
                                    .AppendReference(release.Version, release.Id)
                                    .Append(" to ")
                                    .AppendReference(environment, deployment.Id);
            }

            // Reached for any category other than the four listed.
            return null;
        }       
    }
}
