/*
 * View model for the variables page: the variable rows plus option lists for roles, environments,
 * steps and machines. The builder supplies these lists as closures, so a list is built only when a
 * view calls it.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Variables
{
    public class VariablesModel
    {
        public Func<IList<SelectListItem>> Roles { get; set; }
        public ProjectResource Project { get; set; }
        public IList<VariableViewModel> Variables { get; set; }
        public Func<IList<SelectListItem>> SelectableEnvironments { get; set; }
        public Func<IList<SelectListItem>> AllEnvironments { get; set; }
        public Func<IList<SelectListItem>> Steps { get; set; }
        public Func<IList<SelectListItemGroup>> Machines { get; set; }
        public bool CanEdit { get; set; }
    }

    /// <summary>
    /// Adds per-row flags for whether the current principal may edit or view variables in that
    /// row's environment.
    /// </summary>
    public class VariableViewModel : VariablePostModel
    {
        public bool IsEditable { get; set; }
        public bool IsViewable { get; set; }
    }
}
