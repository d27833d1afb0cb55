/*
 * Supplies the running version and its build date for licensing.
 */
using NodaTime;
using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing;

public interface IRunningCalvaDorSoftwareDetailsForLicensing
{
    LocalDate GetRunningVersionBuildDate();
    IVersion GetRunningVersion();
}
