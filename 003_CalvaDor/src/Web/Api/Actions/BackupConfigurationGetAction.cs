/*
 * Answers a request for the single backup configuration: it loads the document under its fixed
 * singleton id through the request's session and returns it mapped to a
 * BackupConfigurationResource in full mode with status 200.
 */
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;
using Raven.Client;

namespace CalvaDor.Web.Api.Actions
{
    public class BackupConfigurationGetAction : CustomActionResponder<BackupConfigurationGetAction>
    {
        readonly IDocumentSession session;

        public BackupConfigurationGetAction(IDocumentSession session)
        {
            this.session = session;
        }

        protected override Response Execute()
        {
            var configuration = session.LoadRequired<BackupConfiguration>(BackupConfiguration.SingletonId);
            return Response.AsOctopusJson(ResourceMapper.ConvertTo<BackupConfigurationResource>(configuration, ResourceMapperMode.Full), HttpStatusCode.OK);
        }
    }
}
