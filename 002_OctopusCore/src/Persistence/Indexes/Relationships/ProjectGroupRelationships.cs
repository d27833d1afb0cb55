/*
 * Registers what refers to a ProjectGroup. Projects are found by their ProjectGroupId column, and
 * scoped user roles by searching their JSON for the quoted group id.
 */
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class ProjectGroupRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<ProjectGroup, Project>(
                RelationshipIdentifier.ProjectToProjectGroup,
                (projectGroup, query) => query.Where("[ProjectGroupId] = @docId").Parameter("docId", projectGroup.Id));

            // Quoting the id makes the LIKE match a whole JSON string value, so a group id that is
            // a prefix of a longer id does not match. Scoped user roles on environments use the
            // same pattern.
            relationships.AddRelationship<ProjectGroup, ScopedUserRole>(
                RelationshipIdentifier.ScopedUserRoleToProjectGroup,
                (projectGroup, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", "\"" + projectGroup.Id + "\""));
        }
    }
}
