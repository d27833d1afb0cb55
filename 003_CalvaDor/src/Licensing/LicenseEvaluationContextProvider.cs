/*
 * Builds the license evaluation contexts that the evaluators check against. ForCompliance gathers
 * current usage through the relational transaction, along with the running build's version, its
 * build date and the release history. ForCompatibility describes either a candidate release or,
 * when none is given, the running build. Both stamp the context with the clock's current UTC time
 * and read the version and build date from the server assembly.
 */
using System;
using System.Reflection;
using NuGet;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Licensing;
using Octopus.Shared.Time;
using Octopus.Time;
using Octopus.Core.Features.Licensing;
using Octopus.Shared.Util;

namespace CalvaDor.Licensing
{
    public class LicenseEvaluationContextProvider : ILicenseEvaluationContextProvider
    {
        private readonly IClock clock;
        private readonly IRelationalTransaction transaction;
        private readonly IOctopusReleaseHistoryProvider octopusReleaseHistoryProvider;


        public LicenseEvaluationContextProvider(IClock clock, IRelationalTransaction transaction, IOctopusReleaseHistoryProvider octopusReleaseHistoryProvider)
        {
            this.clock = clock;
            this.transaction = transaction;
            this.octopusReleaseHistoryProvider = octopusReleaseHistoryProvider;
        }

        static Version GetRunningVersion()
        {
            // The version comes from the server assembly's name, so it is the assembly version
            // stamped at build time.
            return CalvaDorServer.Assembly.GetName().Version;
        }

        static DateTime GetRunningVersionBuildDateTimeUtc()
        {
            var buildDateAttribute = CalvaDorServer.Assembly.GetCustomAttribute<AssemblyBuildDateAttribute>();
            // The build timestamp must be in the exact "R" (RFC 1123) form, parsed under the
            // invariant culture, or ParseExact throws a FormatException.
            return DateTime.ParseExact(buildDateAttribute.BuildDateTimeUtc, "R", System.Globalization.CultureInfo.InvariantCulture);
        }

        public LicenseEvaluationContext ForCompliance()
        {
            // Only enabled projects and machines, active users and every node are counted.
            // LimitsLicenseEvaluator later compares these totals with the license's project,
            // machine, user and node limits.
            var numberOfProjects = transaction.Query<Project>().Count(p => !p.IsDisabled);
            var numberOfMachines = transaction.Query<Machine>().Count(m => !m.IsDisabled);
            var numberOfUsers = transaction.Query<User>().Count(u => u.IsActive);
            var numberOfNodes = transaction.Query<CalvaDorNode>().Count();

            var context = LicenseEvaluationContext.ForCompliance(
                clock.GetUtcTime(),
                numberOfProjects,
                numberOfMachines,
                numberOfUsers,
                numberOfNodes,
                GetRunningVersion(),
                GetRunningVersionBuildDateTimeUtc(),
                octopusReleaseHistoryProvider.GetReleaseHistory(new global::Octopus.Versioning.Semver.SemanticVersion(GetRunningVersion())));

            return context;
        }

        public LicenseEvaluationContext ForCompatibility(OctopusRelease candidate)
        {
            // A null candidate means the running build itself is checked, so its assembly version
            // and build date take the place of a release's version and date. The release history
            // is still looked up for the running version, not the candidate.
            var context = LicenseEvaluationContext.ForCompatibility(
                clock.GetUtcTime(),
                candidate != null ? candidate.Version.Version : GetRunningVersion(),
                candidate != null ? candidate.Released : GetRunningVersionBuildDateTimeUtc(),
                octopusReleaseHistoryProvider.GetReleaseHistory(new global::Octopus.Versioning.Semver.SemanticVersion(GetRunningVersion())));

            return context;
        }

    }
}
