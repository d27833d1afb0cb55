/*
 * Returns the Let's Encrypt configuration as JSON. Execute loads the singleton record through the
 * injected transaction and maps it with ConvertExposedOnly. Unlike the disable responder, it makes
 * no administrator check and changes nothing.
 */
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure;
using Nevermore;
using Octopus.Data;

namespace CalvaDor.Web.Api.NancyModules
{
    public class LetsEncryptConfigurationResponder : CustomActionResponder<LetsEncryptConfigurationResponder>
    {
        readonly IRelationalTransaction transaction;
        
        public LetsEncryptConfigurationResponder(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }
        
        protected override Nancy.Response Execute()
        {
            var item = transaction.Load<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);

            return Response.AsOctopusJson(this.ResourceMapper.ConvertTo<LetsEncryptConfigurationResource>(item, ResourceMapperMode.ConvertExposedOnly));
        }
    }
}
