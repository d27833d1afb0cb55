/*
 * The create-deployment form model. It extends the posted fields with the environment choices,
 * steps, project and release views, and flags the view needs to render.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Deployments
{
    /// <summary>
    /// Model binding skips these display-only properties, so a post leaves them empty, and the
    /// builder's Rebuild must fill them again.
    /// </summary>
    [Bind(Exclude="Project,Release,Steps,Environments")]
    public class CreateDeploymentViewModel : CreateDeploymentPostModel
    {
        public IList<SelectListItem> Environments { get; set; }
        public IList<StepModel> Steps { get; set; }
        public ProjectResource Project { get; set; }
        public ReleaseResource Release { get; set; }
        public bool ShowForceDownload { get; set; }
        public bool ShowForceRedeployment { get; set; }
    }
}
