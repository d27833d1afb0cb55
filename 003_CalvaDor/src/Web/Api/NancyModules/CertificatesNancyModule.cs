/*
 * Registers space-scoped HTTP routes for X.509 certificates: listings, lookup by ID or thumbprint,
 * usages, export, create, modify, archive, unarchive, replace and delete. Reads go through
 * responder types, and state changes go through action types or the generic Create, Modify and
 * DeleteOnBackground helpers. Each route is wrapped with its description and rules.
 */
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions.Certificates;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class CertificatesNancyModule : OctopusNancyModule
    {
        public CertificatesNancyModule() : base(RouteScoping.Space)
        {
            // The paged listing goes through CertificatesListResponder rather than a generic
            // Index, with its link template taken from CertificateRoutes.Index.
            Get["/certificates"] = () => CustomQuery<CertificateResource, CertificatesListResponder>()
                .WithDescription("Lists X.509 certificates managed by Octopus")
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<CustomQueryResponseDescriptor<CertificatesListResponder>, CertificateRoutes>(r => r.Index);

            Get["/certificates/all"] = () => ListAll<Certificate, CertificateResource>("Name")
                .WithDescription("Lists X.509 certificates managed by Octopus")
                .WithTableDataVersionCacheRule()
                .WithIdFilterRule();

            // The lookahead (?!(certificate-global)) rejects that ID in any case, leaving it to
            // the global configuration route. Any other value reaches the responder as
            // idOrThumbprint, whether it is an ID or a thumbprint.
            Get["/certificates/(?<idOrThumbprint>(?i)^(?!(certificate-global)).*)"] = () => CustomQuery<CertificateResource, CertificateByIdOrThumbprintResponder>()
                .WithDescription("Get a certificate by ID or thumbprint");

            Get["/certificates/{id}/usages"] = () => CustomQuery<CertificateUsageResource, CertificateUsageResponder>()
                .WithDescription("Get the usages of a certificate");

            Get["/certificates/{id}/export"] = () => CustomAction<CertificateExportAction>()
                .WithDescription("Exports the certificate");

            // Create and Modify both attach
            // TenantsFiltersAndTenantedDeploymentParticipationAgreeRule, so new and edited
            // certificates face the same tenant check.
            Post["/certificates"] = () => Create<Certificate, CertificateResource>()
                .WithDescription("Adds a new certificate")
                .WithRule(new TenantsFiltersAndTenantedDeploymentParticipationAgreeRule());

            Put["/certificates/{id}"] = () => Modify<Certificate, CertificateResource>()
                .WithDescription("Modifies an existing certificate")
                .WithRule(new TenantsFiltersAndTenantedDeploymentParticipationAgreeRule());

            Post["/certificates/{id}/archive"] = () => CustomAction<CertificateArchiveAction>()
                .WithDescription("Archives a certificate");

            Post["/certificates/{id}/unarchive"] = () => CustomAction<CertificateUnArchiveAction>()
                .WithDescription("Un-archives a certificate");

            Post["/certificates/{id}/replace"] = () => CustomAction<CertificateReplaceAction>()
                .WithDescription("Replaces a certificate with another");

            // Deletion runs through DeleteOnBackground rather than in the request, unlike archive,
            // which is a separate custom action.
            Delete["/certificates/{id}"] = () => DeleteOnBackground<Certificate, CertificateResource>()
                .WithDescription("Permanently deletes a certificate");
        }
    }
}
