/*
 * Builds the edit link for one project's scheduled trigger from a template with both projectId and
 * id placeholders, under the current space.
 */
using System;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class ProjectScheduledTriggerRoutes : SpaceScopedRoutes
    {
        public ProjectScheduledTriggerRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Show => Route("projects/{projectId}/triggers/scheduled/edit/{id}");
    }
}
