/*
 * Lists the cloud services of a stored Azure account as name and region pairs. Execute reads the
 * route id, loads the account through the injected transaction and checks AccountView against that
 * account. It then asks the Azure compute management API for hosted services and projects them to
 * JSON. A missing id yields 400, a CloudException becomes an error response, and a non-OK status
 * yields 500.
 */
using System.Linq;
using System.Net;
using Hyak.Common;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Nevermore;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Worker.Azure;

namespace CalvaDor.Web.Api.Actions.Azure
{
    public class AzureCloudServicesListAction : CustomActionResponder<AzureCloudServicesListAction>
    {
        private readonly IRelationalTransaction transaction;

        public AzureCloudServicesListAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Nancy.Response Execute()
        {
            dynamic id = Parameters.id;
            // The id is a dynamic route value, so an absent segment is rejected before any
            // database load.
            if (!id.HasValue)
                return ErrorResponse.BadRequest("An ID must be supplied");
            
            var account = transaction.LoadRequired<AzureAccount>((string) id);

            var permissionRule = new AccountPermissionRequiredRule(Permission.AccountView);
            // The permission is checked against the loaded account, so this must follow the load
            // and precede any call to Azure.
            permissionRule.VerifyAuthorizedFor(account);

            HostedServiceListResponse response;
            try
            {
                // The client is disposed as soon as the list call returns, and only the response
                // object is used afterwards.
                using (var client = account.CreateComputeManagementClient())
                {
                    response = client.HostedServices.List();
                }
            }
            catch (CloudException ex)
            {
                return OctopusErrorResponse.FromException(ex);
            }

            // A call that did not throw can still report a non-OK status, which is passed on as
            // 500 with the Azure code in the message.
            if (response.StatusCode != HttpStatusCode.OK)
                return ErrorResponse.FromMessage(Nancy.HttpStatusCode.InternalServerError, "Azure returned HTTP status-code " + response.StatusCode);

            // Each service becomes an anonymous object holding ServiceName and Region, where
            // Region is taken from Properties.Location.
            var cloudServices = response.HostedServices.Select(service => new
            {
                service.ServiceName,
                Region = service.Properties.Location
            }).ToArray();

            return Response.AsOctopusJson(cloudServices);
        }
    }
}
