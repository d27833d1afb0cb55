/*
 * Returns the single built-in repository configuration as JSON. Execute loads the record under its
 * SingletonId through the injected transaction. It then maps the record with ConvertExposedOnly,
 * so only exposed properties reach the response.
 */
using Nevermore;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class BuiltInRepositoryConfigurationGetAction : CustomActionResponder<BuiltInRepositoryConfigurationGetAction>
    {
        readonly IRelationalTransaction transaction;

        public BuiltInRepositoryConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Nancy.Response Execute()
        {
            var configuration = transaction.LoadRequired<BuiltInRepositoryConfiguration>(BuiltInRepositoryConfiguration.SingletonId);
            return Response.AsOctopusJson(ResourceMapper.ConvertTo<BuiltInRepositoryConfigurationResource>(
                configuration, 
                ResourceMapperMode.ConvertExposedOnly));
        }
    }
}
