/*
 * Limits BuiltInRepositoryConfiguration documents with a single
 * OnlySystemConfiguratorsCanModifyDataRestriction, the same rule used for authentication
 * configuration and deleted spaces, and adds no scope properties.
 */
using Octopus.Core.Model.NuGet;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class BuiltInRepositoryConfigurationRestrictions : DocumentRestrictions<BuiltInRepositoryConfiguration>
    {
        public BuiltInRepositoryConfigurationRestrictions()
        {
            Add<OnlySystemConfiguratorsCanModifyDataRestriction<BuiltInRepositoryConfiguration>>();
        }
    }
}
