/*
 * Adds the environment and group choice lists that EditManualStepViewModelBuilder.Rebuild fills.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditManualStepViewModel : EditManualStepPostModel
    {
        public IList<SelectListItem> Environments { get; set; }
        public IList<SelectListItem> Groups { get; set; }
    }
}
