/*
 * Builds audit event text for releases. Given a model and an event category, it loads the
 * release's project and returns an event builder that reads "<project> release <version> was
 * created", "was modified" or "was deleted", with the project and the version each linked to their
 * IDs. Any model that is not a release, and any other category, yields null.
 */
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Api.Rules
{
    public class ReleaseAuditRule : ICustomAuditRule
    {
        public IRelationalTransaction Transaction { get; set; }
        public ISpacePartition SpacePartition { get; set; }

        public string Description => null;

        public EventBuilder FormatAuditEvent(object model, EventCategory category)
        {
            // A non-release model returns null before anything is loaded.
            if (!(model is Release release))
            {
                return null;
            }

            // The release's project supplies the name and ID for the first reference in the text.
            var project = Transaction.LoadRequired<Project>(release.ProjectId);
            // The event is tagged with the space ID that the partition returns for Event records.
            var spaceId = SpacePartition.GetSpaceId<Event>();
            switch (category)
            {
                case EventCategory.Created:
                    return Event.Build(EventCategory.Created, spaceId)
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" was created");
                case EventCategory.Updated:
                    return Event.Build(EventCategory.Updated, spaceId)
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" was modified");
                case EventCategory.Deleted:
                    return Event.Build(EventCategory.Deleted, spaceId)
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" was deleted");
                // Categories other than created, updated and deleted produce no custom event.
                default:
                    return null;
            }
        }
    }
}
