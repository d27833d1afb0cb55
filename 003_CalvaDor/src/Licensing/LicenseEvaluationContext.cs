/*
 * Carries the inputs a license evaluator judges: the current time, counts of projects, machines,
 * users and nodes, and the running version with its build date and the release history. The two
 * factory methods fill different subsets of these, one for checking usage limits and one for
 * checking version compatibility.
 */
using System;

namespace CalvaDor.Licensing
{
    public class LicenseEvaluationContext
    {
        public LicenseEvaluationContext()
        {
            // Defaults to an empty array so evaluators can enumerate the history on a context
            // built without one.
            ReleaseHistory = new OctopusRelease[0];
        }

        public DateTimeOffset Now { get; set; }
        public int NumberOfProjects { get; set; }
        public int NumberOfMachines { get; set; }
        public int NumberOfUsers { get; set; }
        public int NumberOfNodes { get; set; }
        public Version RunningVersion { get; set; }
        public DateTime RunningVersionBuildDate { get; set; }
        public OctopusRelease[] ReleaseHistory { get; set; }

        /// <summary>
        /// The history passed in replaces the empty default exactly as given.
        /// </summary>
        public static LicenseEvaluationContext ForCompliance(DateTimeOffset now, int numberOfProjects, int numberOfMachines, int numberOfUsers, int numberOfNodes, Version runningVersion, DateTime runningVersionBuildDate, OctopusRelease[] releaseHistory)
        {
            return new LicenseEvaluationContext
            {
                Now = now,
                NumberOfProjects = numberOfProjects,
                NumberOfMachines = numberOfMachines,
                NumberOfUsers = numberOfUsers,
                NumberOfNodes = numberOfNodes,
                RunningVersion = runningVersion,
                RunningVersionBuildDate = runningVersionBuildDate,
                ReleaseHistory = releaseHistory
            };
        }

        /// <summary>
        /// Leaves every count at zero, so only the time and version data are set.
        /// </summary>
        public static LicenseEvaluationContext ForCompatibility(DateTimeOffset now, Version runningVersion, DateTime runningVersionBuildDate, OctopusRelease[] releaseHistory)
        {
            return new LicenseEvaluationContext
            {
                Now = now,
                RunningVersion = runningVersion,
                RunningVersionBuildDate = runningVersionBuildDate,
                ReleaseHistory = releaseHistory
            };
        }
    }
}
