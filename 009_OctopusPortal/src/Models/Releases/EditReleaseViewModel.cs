/*
 * Adds to the posted release fields the data needed only to draw the edit form: project, feeds,
 * package step models and the stored version.
 */
using System.Collections.Generic;
using Octopus.Portal.Areas.Configuration.Models.Feeds;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Steps;

namespace Octopus.Portal.Models.Releases
{
    public class EditReleaseViewModel : EditReleasePostModel
    {
        public string ReadOnlyVersion { get; set; }
        public ProjectModel Project { get; set; }
        public IList<FeedModel> Feeds { get; set; }
        public IList<PackageStepModel> PackageSteps { get; set; }
    }
}
