namespace Octopus.Core.Model.ServerTasks
{
    /// <summary>
    /// Unknown is the default, used when the status has not been mapped.
    /// </summary>
    public enum InterruptionPullRequestStatus
    {
        Unknown,
        /// <remarks>
        /// "open" from IPullRequest (<see cref="CalvaDor.Extensibility.GitHubIntegration.Model"/>)
        /// </remarks>
        Open,
        /// <remarks>
        /// "merged" from IPullRequest (<see cref="CalvaDor.Extensibility.GitHubIntegration.Model"/>)
        /// </remarks>
        Merged,
        /// <remarks>
        /// "closed" from IPullRequest (<see cref="CalvaDor.Extensibility.GitHubIntegration.Model"/>)
        /// </remarks>
        Closed
    }
}
