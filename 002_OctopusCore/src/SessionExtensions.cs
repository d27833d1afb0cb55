/*
 * RavenDB query helpers for waiting on fresh index results, looking up a project or release by its
 * natural key, and reading every result beyond a single page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Raven.Client;
using Raven.Client.Linq;

public static class SessionExtensions
{
    public static IRavenQueryable<TDocument> WaitForAges<TDocument>(this IRavenQueryable<TDocument> queryable)
    {
        // Waits up to five minutes for the index to catch up with the last write before returning
        // results.
        return queryable.Customize(q => q.WaitForNonStaleResultsAsOfLastWrite(TimeSpan.FromMinutes(5)));
    }

    public static Project LoadProjectBySlug(this IDocumentSession session, string slug)
    {
        // Returns null when no project has the slug.
        return session.Query<Project>().FirstOrDefault(p => p.Slug == slug);
    }

    public static Release LoadReleaseByVersion(this IDocumentSession session, string projectId, string version)
    {
        return session.Query<Release>().FirstOrDefault(r => r.ProjectId == projectId && r.Version == version);
    }

    public static List<TDocument> FetchAll<TDocument>(this IRavenQueryable<TDocument> query)
    {
        RavenQueryStatistics stats;
        var tasks = query.Statistics(out stats)
            .Take(1024)
            .ToList();

        // Pages 1024 results at a time until the count reaches TotalResults or a page comes back
        // empty; with 2500 results the pages hold 1024, 1024 and 452.
        while (stats.TotalResults > tasks.Count)
        {
            var moreTasks = query.Skip(tasks.Count).Statistics(out stats).Take(1024).ToList();
            if (moreTasks.Count == 0)
                break;
            tasks.AddRange(moreTasks);
        }

        return tasks;
    }
}
