/*
 * Guards FeaturesConfiguration documents with a single rule that limits data changes to system
 * configurators.
 */
using Octopus.Core.Model.Features;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class FeaturesConfigurationRestriction : DocumentRestrictions<FeaturesConfiguration>
    {
        public FeaturesConfigurationRestriction()
        {
            Add<OnlySystemConfiguratorsCanModifyDataRestriction<FeaturesConfiguration>>();
        }
    }
}
