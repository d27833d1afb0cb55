/*
 * Builds a RavenDB map-only index with one entry for every Release document, holding its Id,
 * Version, ProjectId and Assembled time, all stored so queries can read them without loading each
 * release.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Raven.Abstractions.Indexing;

namespace Octopus.Core.Indexes
{
    public class ReleasesByDate : Raven.Client.Indexes.AbstractIndexCreationTask<Release, ReleasesByDate.ReduceResult>
    {
        public ReleasesByDate()
        {
            Map = releases => from release in releases
                              select new ReduceResult
                              {
                                  ReleaseId = release.Id,
                                  ReleaseVersion = release.Version,
                                  ProjectId = release.ProjectId,
                                  Assembled = release.Assembled
                              };

            // Stored fields let a projection into ReduceResult be answered from the index alone;
            // an unstored field could still be filtered on but not read back.
            Store(d => d.ReleaseId, FieldStorage.Yes);
            Store(d => d.ReleaseVersion, FieldStorage.Yes);
            Store(d => d.ProjectId, FieldStorage.Yes);
            Store(d => d.Assembled, FieldStorage.Yes);
        }

        public class ReduceResult
        {
            public string ReleaseId { get; set; }
            public string ReleaseVersion { get; set; }
            public string ProjectId { get; set; }
            public DateTimeOffset Assembled { get; set; }
        }
    }
}
