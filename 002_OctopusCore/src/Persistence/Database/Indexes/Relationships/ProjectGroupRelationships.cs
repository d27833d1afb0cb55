/*
 * Links a project group to the projects in it, the scoped user roles whose scope names it, and the
 * insights reports that list it, each with its own RelationshipIdentifier and query filter.
 */
using System.Linq;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

public class ProjectGroupRelationships : IContributeRelationships
{
    public void ContributeRelationships(IHaveRelationships relationships)
    {
        relationships
            .AddRelationship<ProjectGroup, Project>(RelationshipIdentifier.ProjectToProjectGroup,
                (projectGroup, query) => query.Where(project => project.ProjectGroupId == projectGroup.Id))
            .AddRelationship<ProjectGroup, ScopedUserRole>(RelationshipIdentifier.ScopedUserRoleToProjectGroup,
                (projectGroup, query) => query.Where(scopedUserRole => scopedUserRole.ProjectGroupsInScope.Any(r => r.ProjectGroupId == projectGroup.Id)))
            .AddRelationship<ProjectGroup, InsightsReport, InsightsReportId>(RelationshipIdentifier.InsightsReportToProjectGroup, 
                (projectGroup, query) => query.Where(ir => ir.ProjectGroupIds.Contains(projectGroup.Id.ToProjectGroupId())));
    }
}
