/*
 * Adds to the posted step form the feed choices and environments the edit view shows.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Octopus.Core.Model;

namespace Octopus.Portal.Models.Steps
{
    public class EditPackageStepViewModel : EditPackageStepPostModel
    {
        public IList<SelectListItem> Feeds { get; set; }
        public IList<DeploymentEnvironment> Environments { get; set; }
    }
}
