/*
 * Defines the stored shape of a project's latest release and its Nevermore document map. The map
 * declares six scalar properties as columns; the notes, defects, library variable set snapshots
 * and selected packages exist only on the class.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Nevermore.Mapping;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Projects
{
    public class LatestProjectRelease : IId
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Assembled { get; set; }
        public string ProjectId { get; set; }
        public string ProjectVariableSetSnapshotId { get; set; }
        public string ProjectDeploymentProcessSnapshotId { get; set; }
        public string ReleaseNotes { get; set; }
        /// <summary>
        /// Unlike the identifiers above, this and the two lists below get no column in the map.
        /// </summary>
        public IList<Defect> ReleaseDefects { get; set; }

        public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; }
        public List<PackageStepVersion> SelectedPackages { get; set; }
    }

    /// <summary>
    /// The latest release of each project is denormalised in this projection.
    /// </summary>
    public class LatestProjectReleaseMap : DocumentMap<LatestProjectRelease>
    {
        public LatestProjectReleaseMap()
        {
            IsProjection = true;

            // Only these six properties get columns, in this order.
            Column(m => m.Id);
            Column(m => m.Version);
            Column(m => m.Assembled);
            Column(m => m.ProjectId);
            Column(m => m.ProjectVariableSetSnapshotId);
            Column(m => m.ProjectDeploymentProcessSnapshotId);
        }
    }
}
