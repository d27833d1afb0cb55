/*
 * Holds two sets of release ids: releases currently on the dashboard and the previous releases
 * behind them. Both start empty, so a freshly constructed instance answers false to every
 * Contains.
 */
using CalvaDor.MessageContracts;
using Nevermore;

namespace CalvaDor.Orchestration.Retention
{
    public class DashboardReleases
    {
        public DashboardReleases()
        {
            ReleasesOnDashboard = new ReferenceCollection();
            PreviousReleases = new ReferenceCollection();
        }

        public ReferenceCollection ReleasesOnDashboard { get; set; }
        public ReferenceCollection PreviousReleases { get; set; }
    }
}
