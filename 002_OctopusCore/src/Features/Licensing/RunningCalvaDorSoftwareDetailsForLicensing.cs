/*
 * Reports the running application version and its build date, with the UTC build timestamp cut to
 * a calendar date.
 */
using NodaTime;
using Octopus.Core.Properties;
using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing
{
    public class RunningCalvaDorSoftwareDetailsForLicensing : IRunningCalvaDorSoftwareDetailsForLicensing
    {
        public LocalDate GetRunningVersionBuildDate() => LocalDate.FromDateTime(OctopusApplication.GetRunningVersionBuildDateTimeUtc().Date);
        public IVersion GetRunningVersion() => OctopusApplication.Version;
    }
}
