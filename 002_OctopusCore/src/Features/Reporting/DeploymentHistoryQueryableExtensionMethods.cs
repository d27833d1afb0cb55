/*
 * Adds optional filters to a DeploymentHistory query. Each filter appends a Where clause only when
 * its argument is present, then returns the query so calls can chain, as the XML report handler
 * does. Chained filters combine with AND, so a row must meet every condition that was supplied.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Features.Reporting
{
    public static class DeploymentHistoryQueryableExtensionMethods
    {
        public static IQueryable<DeploymentHistory> WithStartTime(this IQueryable<DeploymentHistory> query,
            DateTimeOffset? start,
            DateTimeOffset? end)
        {
            // Both bounds are inclusive, and either may be given alone; once a bound is set, a row
            // with a null StartTime fails the comparison and is dropped.
            if (start.HasValue)
                query = query.Where(d => d.StartTime >= start);

            if (end.HasValue)
                query = query.Where(d => d.StartTime <= end);

            return query;
        }

        public static IQueryable<DeploymentHistory> WithCompletedTime(this IQueryable<DeploymentHistory> query,
            DateTimeOffset? start,
            DateTimeOffset? end)
        {
            if (start.HasValue)
                query = query.Where(d => d.CompletedTime >= start);

            if (end.HasValue)
                query = query.Where(d => d.CompletedTime <= end);

            return query;
        }

        public static IQueryable<DeploymentHistory> WithProjectId(
            this IQueryable<DeploymentHistory> query,
            ProjectId projectId)
        {
            // A null id leaves the query unfiltered, so rows for all projects stay in.
            if (projectId != null)
                query = query.Where(d => d.ProjectId == projectId);

            return query;
        }

        public static IQueryable<DeploymentHistory> WithEnvironmentId(
            this IQueryable<DeploymentHistory> query,
            DeploymentEnvironmentId environmentId)
        {
            if (environmentId != null)
                query = query.Where(d => d.EnvironmentId == environmentId);

            return query;
        }
    }
}
