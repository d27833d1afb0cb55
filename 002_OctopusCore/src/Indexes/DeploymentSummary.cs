/*
 * Declares an index task over Deployment documents. ReduceResult describes each entry: release,
 * project (including name and slug), environment, deployment and task ids, plus the creation time.
 */
using System;
using Octopus.Core.Model;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Core.Indexes
{
    public class DeploymentSummary : AbstractIndexCreationTask<Deployment, DeploymentSummary.ReduceResult>
    {
        /// <summary>
        /// Queries against this index filter and project on these property names, so renaming one
        /// changes what callers can query.
        /// </summary>
        public class ReduceResult
        {
            public string ReleaseId { get; set; }
            public string ReleaseVersion { get; set; }
            public string ProjectId { get; set; }
            public string ProjectName { get; set; }
            public string ProjectSlug { get; set; }
            public string EnvironmentId { get; set; }
            public string DeploymentId { get; set; }
            public string TaskId { get; set; }
            public DateTimeOffset Created { get; set; }
        }
    }
}
