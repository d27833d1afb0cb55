/*
 * Extends the posted release fields with what the edit page shows: a read-only version, the
 * project, the available feeds and the package step models.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Areas.Configuration.Models.Feeds;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Releases {
    public class EditReleaseViewModel : EditReleasePostModel {
        public string ReadOnlyVersion { get; set; }
        public ProjectResource Project { get; set; }
        public IList<FeedModel> Feeds { get; set; }
        public IList<IPackageStepModel> PackageSteps { get; set; }
    }
}
