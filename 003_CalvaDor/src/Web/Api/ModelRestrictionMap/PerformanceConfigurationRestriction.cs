/*
 * Protects PerformanceConfiguration documents with one rule,
 * OnlySystemConfiguratorsCanModifyDataRestriction, registered in the constructor with no project
 * or environment scope.
 */
using Octopus.Core.Model.Configuration;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class PerformanceConfigurationRestriction : DocumentRestrictions<PerformanceConfiguration>
    {
        public PerformanceConfigurationRestriction()
        {
            Add<OnlySystemConfiguratorsCanModifyDataRestriction<PerformanceConfiguration>>();
        }
    }
}
