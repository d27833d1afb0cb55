// Stand-in for the NGitLab client library (outside code that no registry here serves): written from this program's calls.
// Only the shapes the program names are here: the program receives a client through these
// interfaces and no part of it builds one.
using NGitLab.Models;

namespace NGitLab
{
    public interface IGitLabClient
    {
        IMergeRequestClient MergeRequests { get; }
    }

    public interface IMergeRequestClient
    {
        /// <summary>The merge request with the given project-scoped number (iid).</summary>
        Task<MergeRequest> GetByIidAsync(long iid, SingleMergeRequestQuery options, CancellationToken cancellationToken = default);
    }

    /// <summary>A failed GitLab API request.</summary>
    public class GitLabException : Exception
    {
        public GitLabException(string message) : base(message)
        {
        }

        public GitLabException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace NGitLab.Models
{
    public class MergeRequest
    {
        /// <summary>"opened", "closed", "merged" or "locked".</summary>
        public string State { get; set; } = "";
    }

    /// <summary>Options for reading one merge request.</summary>
    public class SingleMergeRequestQuery
    {
    }
}
