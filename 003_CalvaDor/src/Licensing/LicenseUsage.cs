/*
 * Snapshot of what a license is checked against: the time, counts of projects, machines, users and
 * nodes, the running version with its build date, and the release history. ForCompliance fills
 * every field; ForCompatibility leaves the four counts at zero.
 */
using System;
using Octopus.Versioning.Semver;

namespace CalvaDor.Licensing
{
    public class LicenseUsage
    {
        /// <summary>
        /// Now defaults to local time and ReleaseHistory to an empty array, so a plain new instance
        /// has no null history.
        /// </summary>
        public LicenseUsage()
        {
            Now = DateTimeOffset.Now;
            ReleaseHistory = new OctopusRelease[0];
        }

        public DateTimeOffset Now { get; set; }

        public int NumberOfProjects { get; set; }

        public int NumberOfMachines { get; set; }

        public int NumberOfUsers { get; set; }

        public int NumberOfNodes { get; set; }

        public SemanticVersion RunningVersion { get; set; }
        public DateTime RunningVersionBuildDate { get; set; }

        public OctopusRelease[] ReleaseHistory { get; set; }

        public static LicenseUsage ForCompliance(DateTimeOffset now, int numberOfProjects, int numberOfMachines, int numberOfUsers, int numberOfNodes, SemanticVersion runningVersion, DateTime runningVersionBuildDate, OctopusRelease[] releaseHistory)
        {
            return new LicenseUsage { Now = now, NumberOfProjects = numberOfProjects, NumberOfMachines = numberOfMachines, NumberOfUsers = numberOfUsers, NumberOfNodes = numberOfNodes, RunningVersion = runningVersion, RunningVersionBuildDate = runningVersionBuildDate, ReleaseHistory = releaseHistory };
        }

        /// <summary>
        /// Takes no counts, so NumberOfProjects, NumberOfMachines, NumberOfUsers and NumberOfNodes
        /// keep their default of zero.
        /// </summary>
        public static LicenseUsage ForCompatibility(DateTimeOffset now, SemanticVersion runningVersion, DateTime runningVersionBuildDate, OctopusRelease[] releaseHistory)
        {
            return new LicenseUsage { Now = now, RunningVersion = runningVersion, RunningVersionBuildDate = runningVersionBuildDate, ReleaseHistory = releaseHistory };
        }
    }
}
