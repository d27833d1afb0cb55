/*
 * Data shape for the latest release of a project channel, scoped to a space. It holds the version,
 * assembly time, owning project and channel, snapshot ids, notes, defects, library variable set
 * snapshots and selected packages.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Model;
using Nevermore.Mapping;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Model.Projects
{
    public class LatestProjectChannelRelease : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Assembled { get; set; }
        public string ProjectId { get; set; }
        public string ChannelId { get; set; }
        public string ProjectVariableSetSnapshotId { get; set; }
        public string ProjectDeploymentProcessSnapshotId { get; set; }

        /// <summary>
        /// LatestProjectChannelReleaseMap maps only the properties above as columns; these
        /// properties and SpaceId are not mapped.
        /// </summary>
        public string ReleaseNotes { get; set; }
        public IList<Defect> ReleaseDefects { get; set; }
        public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; }
        public List<PackageStepVersion> SelectedPackages { get; set; }

        public string SpaceId { get; set; }
    }
}
