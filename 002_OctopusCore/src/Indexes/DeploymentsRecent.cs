/*
 * Declares an index task over Deployment documents. ReduceResult holds release, project,
 * environment, deployment and task ids with the creation time, but no project name or slug.
 */
using System;
using Octopus.Core.Model;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Core.Indexes
{
    public class DeploymentsRecent : AbstractIndexCreationTask<Deployment, DeploymentsRecent.ReduceResult>
    {
        /// <summary>
        /// These property names are the fields callers query and sort on, such as Created for
        /// recency.
        /// </summary>
        public class ReduceResult
        {
            public string ReleaseId { get; set; }
            public string ReleaseVersion { get; set; }
            public string ProjectId { get; set; }
            public string EnvironmentId { get; set; }
            public string DeploymentId { get; set; }
            public string TaskId { get; set; }
            public DateTimeOffset Created { get; set; }
        }
    }
}
