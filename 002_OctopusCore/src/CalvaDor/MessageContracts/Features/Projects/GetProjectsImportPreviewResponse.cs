/*
 * Describes what a projects import would bring in, as a response message: plain name arrays for
 * accounts, certificates, environments, feeds, lifecycles and git credentials, plus richer
 * summaries for projects (a name with channel and runbook names) and worker pools (a name and a
 * dynamic flag). The public constructors copy each argument straight into its property and store
 * the arrays by reference. Every property carries the DataAnnotations Required attribute, so
 * validation rejects a null array but lets an empty one pass.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects
{
    [MessageContract]
    public class GetProjectsImportPreviewResponse
    {
        /// <summary>
        /// Leaves every property null. Because it is protected, only derived types or
        /// reflection-based creation can use it, and other callers must supply all eight arrays.
        /// </summary>
        protected GetProjectsImportPreviewResponse() { }

        public GetProjectsImportPreviewResponse(
            string[] accounts,
            string[] certificates,
            string[] environments,
            string[] feeds,
            string[] lifecycles,
            ProjectSummary[] projects,
            WorkerPoolSummary[] workerPools,
            string[] gitCredentials)
        {
            Accounts = accounts;
            Certificates = certificates;
            Environments = environments;
            Feeds = feeds;
            Lifecycles = lifecycles;
            Projects = projects;
            WorkerPools = workerPools;
            GitCredentials = gitCredentials;
        }

        [Required]
        public string[] Accounts { get; set; }

        [Required]
        public string[] Certificates { get; set; }

        [Required]
        public string[] Environments { get; set; }

        [Required]
        public string[] Feeds { get; set; }

        [Required]
        public string[] Lifecycles { get; set; }

        [Required]
        public ProjectSummary[] Projects { get; set; }

        [Required]
        public WorkerPoolSummary[] WorkerPools { get; set; }

        [Required]
        public string[] GitCredentials { get; set; }
    }

    public class WorkerPoolSummary
    {
        public WorkerPoolSummary(string name, bool isDynamic)
        {
            Name = name;
            IsDynamic = isDynamic;
        }

        [Required]
        public string Name { get; set; }
        [Required]
        public bool IsDynamic { get; set; }
    }

    public class ProjectSummary
    {
        public ProjectSummary(string name, string[] channels, string[] runbooks)
        {
            Name = name;
            Channels = channels;
            Runbooks = runbooks;
        }

        [Required]
        public string Name { get; set; }

        [Required]
        public string[] Channels { get; set; }

        [Required]
        public string[] Runbooks { get; set; }
    }
}
