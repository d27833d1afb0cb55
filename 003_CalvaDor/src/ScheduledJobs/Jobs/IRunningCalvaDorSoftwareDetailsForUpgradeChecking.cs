namespace CalvaDor.ScheduledJobs.Jobs
{
    /// <summary>
    /// Details of the running server, used when checking for a newer release.
    /// </summary>
    interface IRunningCalvaDorSoftwareDetailsForUpgradeChecking
    {
        /// <summary>
        /// The informational version string, which is of the form 'nuGetVersion'+'commitId', e.g. '2.5.1+79d710e2ab249b40b39f84df8de5c84bd58ac419'
        /// </summary>
        string NuGetVersion { get; }
    }
}
