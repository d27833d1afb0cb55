/*
 * Answers a request for the audit stream settings. It first runs the license feature check for
 * audit streaming, then loads the single stored configuration document. It maps that document to a
 * resource and returns it in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Features.AuditStream.License;
using Octopus.Core.Features.AuditStream.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Mapping.Mappings.AuditStreamConfigurationMappings;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.AuditStream
{
    public class GetAuditStreamConfigurationRequestHandler : IHandleRequest<GetAuditStreamConfigurationRequest, GetAuditStreamConfigurationResponse>
    {
        private readonly IReadOnlyDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore;
        private readonly ILicenseFeatureChecker<AuditStreamLicenseFeature> featureChecker;

        public GetAuditStreamConfigurationRequestHandler(IReadOnlyDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore, ILicenseFeatureChecker<AuditStreamLicenseFeature> featureChecker)
        {
            this.auditStreamDocumentStore = auditStreamDocumentStore;
            this.featureChecker = featureChecker;
        }

        public async Task<GetAuditStreamConfigurationResponse> Handle(GetAuditStreamConfigurationRequest request, CancellationToken cancellationToken)
        {
            // Runs before the read, so a check that throws stops the request before any stored
            // settings are loaded.
            featureChecker.Check();
            // The configuration is kept as one document under the fixed id "audit-stream". The
            // fetched document is mapped with ToAuditStreamConfigurationResource.
            return new GetAuditStreamConfigurationResponse((await auditStreamDocumentStore.GetAsync("audit-stream", cancellationToken)).ToAuditStreamConfigurationResource());
        }
    }
}
