/*
 * Synchronous dashboard reader returning UnrestrictedDashboardItems, either grouped additionally
 * by release or shaped by a flag and an optional project.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Dashboard.InternalDashboard
{
    public interface IDashboard
    {
        UnrestrictedDashboardItems GetAdditionallyGroupedByRelease();
        /// <summary>
        /// Project defaults to null, so callers may leave it out.
        /// </summary>
        UnrestrictedDashboardItems Get(bool includePreviousSuccessful, Project? project = null);
    }
}
