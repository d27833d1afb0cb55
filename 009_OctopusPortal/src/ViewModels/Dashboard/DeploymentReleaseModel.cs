/*
 * Describes one deployment of a release shown on the dashboard, and Title joins the project name,
 * release version and deployment name.
 */
using System;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Dashboard
{
    public class DeploymentReleaseModel
    {
        public ProjectSummary Project { get; set; }
        public DeploymentResource Deployment { get; set; }
        public ReleaseSummary Release { get; set; }

        public string Title
        {
            // For example, project Web, version 1.2 and deployment Production give "Web 1.2 →
            // Production". All three properties must be set, or a NullReferenceException is
            // thrown.
            get { return String.Format("{0} {1} → {2}", Project.Name, Release.Version, Deployment.Name); }
        }
    }
}
