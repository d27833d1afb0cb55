/*
 * Scopes defects by project id. MetricsShare occupies the second slot and MetricsDismiss the
 * third, while the first and fourth slots get None.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DefectRestriction : DocumentRestrictions<RestrictableDefect>
    {
        public DefectRestriction()
        {
            AddProjectScopeProperty(defect => defect.ProjectId);
            AddScopedRestriction(None,
                Permission.MetricsShare,
                Permission.MetricsDismiss,
                None);
        }
    }
}
