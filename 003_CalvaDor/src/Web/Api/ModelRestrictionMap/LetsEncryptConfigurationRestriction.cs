/*
 * Guards LetsEncryptConfiguration documents with one rule that only system administrators pass.
 */
using Octopus.Core.Model.LetsEncrypt;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class LetsEncryptConfigurationRestriction : DocumentRestrictions<LetsEncryptConfiguration>
    {
        public LetsEncryptConfigurationRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<LetsEncryptConfiguration>>();
        }
    }
}
