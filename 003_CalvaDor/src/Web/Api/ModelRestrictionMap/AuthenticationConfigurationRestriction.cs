/*
 * Guards AuthenticationConfiguration documents with one
 * OnlySystemConfiguratorsCanModifyDataRestriction, which targets system configurators rather than
 * the system administrators used for artifact storage, and adds no scope properties.
 */
using Octopus.Core.Authentication;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class AuthenticationConfigurationRestriction : DocumentRestrictions<AuthenticationConfiguration>
    {
        public AuthenticationConfigurationRestriction()
        {
            Add<OnlySystemConfiguratorsCanModifyDataRestriction<AuthenticationConfiguration>>();
        }
    }
}
