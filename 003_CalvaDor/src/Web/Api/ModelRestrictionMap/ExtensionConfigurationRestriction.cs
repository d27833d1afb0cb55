/*
 * Guards ExtensionConfiguration documents with a single rule that only system administrators pass.
 */
using Octopus.Core.Model.Extensions;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ExtensionConfigurationRestriction : DocumentRestrictions<ExtensionConfiguration>
    {
        public ExtensionConfigurationRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<ExtensionConfiguration>>();
        }
    }
}
