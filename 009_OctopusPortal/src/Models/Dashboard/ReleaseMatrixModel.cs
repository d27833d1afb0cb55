/*
 * The whole dashboard matrix: the environment list in display order and one row per project, as
 * filled by ReleaseMatrixBuilder.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Projects;

namespace Octopus.Portal.Models.Dashboard
{
    public class ReleaseMatrixModel
    {
        public IList<EnvironmentModel> Environments { get; set; }
        public IList<ReleaseMatrixLine> ProjectRows { get; set; }
    }
}
