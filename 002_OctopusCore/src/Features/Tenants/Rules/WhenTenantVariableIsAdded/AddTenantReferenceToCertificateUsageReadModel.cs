/*
 * When a tenant variable is added, this handler records that tenant as a user of a certificate in
 * the certificate-usages read model. It runs on the core endpoint as an NServiceBus handler. It
 * passes through a chain of checks that each return quietly on failure: the variable exists, its
 * template is a certificate template, its value is a literal and not a #{...} reference, and the
 * value names a certificate in the same space. Only after all of them does it load the read model,
 * add the usage and save it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using ActivityTags = Octopus.Core.Infrastructure.OpenTelemetry.ActivityTags;
using CalvaDor.MessageContracts.Features.VariableSets.Events;
using Serilog;

namespace Octopus.Core.Features.Tenants.Rules.WhenTenantVariableIsAdded
{
    [Endpoint(EndpointNames.CoreEndpoint)]
    class AddTenantReferenceToCertificateUsageReadModel :
        IHandleMessages<TenantVariableAddedEvent>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<LibraryVariableSet, string> lvsDocumentStore;
        private readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
        private readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;
        private readonly ICertificateUsagesReadModelProvider readModelProvider;
        private readonly IReadOnlyDocumentStore<Certificate, string> certificateStore;
        readonly ILogger logger;

        public AddTenantReferenceToCertificateUsageReadModel(IReadOnlyDocumentStore<Project, string> projectDocumentStore, IReadOnlyDocumentStore<LibraryVariableSet, string> lvsDocumentStore, ICertificateUsagesReadModelProvider readModelProvider, IDocumentStore<CertificateUsagesReadModel, string> readModelStore, IReadOnlyDocumentStore<Certificate, string> certificateStore, ILogger logger, IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.lvsDocumentStore = lvsDocumentStore;
            this.readModelProvider = readModelProvider;
            this.readModelStore = readModelStore;
            this.certificateStore = certificateStore;
            this.logger = logger;
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
        }

        /// <summary>
        /// The checks run cheapest first, so the certificate query and the read-model write happen
        /// only for certificate variables with a literal value.
        /// </summary>
        public async Task Handle(TenantVariableAddedEvent ev, IMessageHandlerContext context)
        {
            // The read model's name is tagged on the current tracing activity, if there is one,
            // before any early return.
            Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");
            // The variable is loaded again by the event's Id. If it is absent, for example because
            // it was removed after the event was raised, nothing is recorded.
            var tenantVariable = await tenantVariableDocumentStore.GetOrNullAsync(ev.Id, context.CancellationToken);
            
            if (tenantVariable == null)
            {
                return;
            }

            // Any variable whose owner or template cannot be resolved, or whose template is not a
            // certificate template, is skipped.
            if (! await MayBeCertificateVariable(tenantVariable, context.CancellationToken))
            {
                return;
            }

            // A value such as "#{CertVar}" refers to another variable rather than naming a
            // certificate, so no usage can be attached to it.
            if (IsVariableReference(tenantVariable.Value))
            {
                return;
            }

            // Once the value is known to be a literal, its raw string is converted directly into a
            // certificate id.
            var certificateId = tenantVariable.Value.Value.ToCertificateId();

            // The id must match an existing certificate in the tenant variable's own space. A
            // matching id from another space, or an id that matches no certificate, is ignored.
            if (!await IsValidCertificate(certificateId, tenantVariable.SpaceId, context.CancellationToken))
            {
                return;
            }

            // The provider returns the read model for this certificate, which is then modified and
            // saved through the document store.
            var readModel = await readModelProvider.Get(certificateId, context.CancellationToken);

            // The usage is keyed by referrer type Tenant and the tenant's id. It does not record
            // the variable or the template.
            readModel.AddUsage(CertificateUsageReferrerType.Tenant, tenantVariable.TenantId.Value);

            await readModelStore.Update(readModel, context.CancellationToken);
        }

        /// <summary>
        /// This is an existence check only: AnyAsync returns true when at least one certificate has
        /// both this id and this space id.
        /// </summary>
        async Task<bool> IsValidCertificate(CertificateId certificateId, CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, CancellationToken cancellationToken)
        {
            var isValidCertificate = await certificateStore.Query().Where(c => c.Id == certificateId.Value && c.SpaceId == spaceId).AnyAsync(cancellationToken);
            return isValidCertificate;
        }

        /// <summary>
        /// This checks only the prefix and the suffix. "#{Cert}" gives true, "Certificates-1" gives
        /// false, and "#{a}-#{b}" also counts as a reference.
        /// </summary>
        static bool IsVariableReference(Octopus.Variables.PropertyValue propertyValue)
        {
            return propertyValue.Value.StartsWith("#{") && propertyValue.Value.EndsWith("}");
        }

        /// <summary>
        /// The owner is resolved through the variable's OwnerType and OwnerId, and the variable's
        /// VariableTemplateId is matched against that owner's templates. The result is true only
        /// when the matched template reports itself as a certificate.
        /// </summary>
        private async Task<bool> MayBeCertificateVariable(TenantVariable tenantVariable, CancellationToken cancellationToken)
        {
            // Project owners and library variable set owners are read from their respective
            // stores. Any other owner type throws, and the exception escapes Handle instead of
            // returning false.
            IHaveTemplates? owner = tenantVariable.OwnerType switch
            {
                TenantVariableSetOwnerType.Project => await projectDocumentStore.GetOrNullAsync(tenantVariable.OwnerId, cancellationToken),
                TenantVariableSetOwnerType.LibraryVariableSet => await lvsDocumentStore.GetOrNullAsync(tenantVariable.OwnerId, cancellationToken),
                _ => throw new Exception($"Unknown owner type: {tenantVariable.OwnerType}")
            };

            // A deleted owner makes the variable impossible to classify, so the handler logs the
            // template id and treats the variable as not a certificate.
            if (owner == null)
            {
                logger.Warning("Matching owner could not be located for tenant variable {TenantVariableId}. Ignoring message.", tenantVariable.VariableTemplateId);
                return false;
            }

            // The variable's VariableTemplateId must equal the Id of one of the owner's templates.
            // The first such template is used.
            var template = owner.Templates.FirstOrDefault(t => t.Id == tenantVariable.VariableTemplateId);

            if (template == null)
            {
                logger.Warning("Matching template could not be located for tenant variable {TenantVariableId}. Ignoring message.", tenantVariable.VariableTemplateId);
                return false;
            }

            return template.IsCertificate();
        }
    }
}
