/*
 * One dashboard matrix section: a project group, its environment columns and one row per project.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Dashboard
{
    public class ReleaseMatrixSection
    {
        public ProjectGroupResource ProjectGroup { get; set; }
        public IList<EnvironmentResource> Environments { get; set; }
        /// <summary>
        /// Rows are ReleaseMatrixLine values, listed in parallel with the Environments list.
        /// </summary>
        public IList<ReleaseMatrixLine> ProjectRows { get; set; }
    }
}
