/*
 * View data for a project's step list: the project summary and its step models.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Models.Projects;

namespace Octopus.Portal.Models.Steps
{
    public class IndexModel
    {
        public ProjectModel Project { get; set; }
        public IList<StepModel> Steps { get; set; }
    }
}
