/*
 * Updates the single stored audit stream configuration from a command. It checks the licence,
 * loads the document with the fixed id "audit-stream", merges the command into it, saves it and
 * publishes AuditableStreamConfigurationUpdatedEvent. Merging depends on the provider. If the
 * provider type is unchanged, the existing settings are kept for secrets the command leaves out.
 * If it changed, a fresh configuration is built only from the command. Saving must come before
 * publishing, because listeners reload the document from the store.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Features.AuditStream.License;
using Octopus.Core.Features.AuditStream.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Mapping.Mappings.AuditStreamConfigurationMappings;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.AuditStream
{
    public class ModifyAuditStreamConfigurationCommandHandler : IHandleCommand<ModifyAuditStreamConfigurationCommand, ModifyAuditStreamConfigurationResponse>
    {
        readonly IAuditStreamConfigurationStore auditStreamConfigurationStore;
        readonly IDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore;
        readonly IMediator mediator;
        readonly ILicenseFeatureChecker<AuditStreamLicenseFeature> featureChecker;

        public ModifyAuditStreamConfigurationCommandHandler(IAuditStreamConfigurationStore auditStreamConfigurationStore,
                                                            IDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore,
                                                            IMediator mediator,
                                                            ILicenseFeatureChecker<AuditStreamLicenseFeature> featureChecker)
        {
            this.auditStreamConfigurationStore = auditStreamConfigurationStore;
            this.auditStreamDocumentStore = auditStreamDocumentStore;
            this.mediator = mediator;
            this.featureChecker = featureChecker;
        }
        public async Task<ModifyAuditStreamConfigurationResponse> Handle(ModifyAuditStreamConfigurationCommand command, CancellationToken cancellationToken)
        {
            // The licence check runs before anything is read or written.
            featureChecker.Check();
            
            // There is only one configuration document, always under this id.
            var auditStreamConfiguration = await auditStreamDocumentStore.GetAsync("audit-stream", cancellationToken);

            await Map(command,
                auditStreamConfiguration,
                cancellationToken);

            await auditStreamConfigurationStore.Set(auditStreamConfiguration, cancellationToken);
            // Published only after Set, because TheAuditStreamerIsUpdated rereads the stored
            // document; publishing earlier could reload the old settings.
            await mediator.Publish(new AuditableStreamConfigurationUpdatedEvent(), cancellationToken);

            return new ModifyAuditStreamConfigurationResponse(auditStreamConfiguration.ToAuditStreamConfigurationResource());
        }

        public async Task Map(ModifyAuditStreamConfigurationCommand command,
                              AuditStreamConfiguration target,
                              CancellationToken cancellationToken)
        {
            // Keeps the method async; no asynchronous work is done.
            await Task.CompletedTask;

            // A null resource or null existing configuration matches none of the pairs and so
            // counts as changed. A command with no resource therefore goes through
            // MapStreamConfiguration(null) and clears the configuration.
            if (HasProviderChanged(command.StreamConfigurationResource, target.StreamConfiguration))
            {
                target.StreamConfiguration = MapStreamConfiguration(command.StreamConfigurationResource);
            }
            else
            {
                // HasProviderChanged returned false, so exactly one of these pairs matches and no
                // default case is needed.
                switch (command.StreamConfigurationResource)
                {
                    case SplunkAuditStreamConfigurationResource splunkResource when target.StreamConfiguration is SplunkAuditStreamConfiguration existingSplunkConfig:
                        target.StreamConfiguration = MapSplunkConfiguration(splunkResource, existingSplunkConfig);
                        break;
                    case SumoLogicAuditStreamConfigurationResource sumoLogicResource when target.StreamConfiguration is SumoLogicAuditStreamConfiguration existingSumoLogicConfig:
                        target.StreamConfiguration = MapSumoLogicConfiguration(sumoLogicResource, existingSumoLogicConfig);
                        break;
                    case OpenTelemetryAuditStreamConfigurationResource openTelemetryResource when target.StreamConfiguration is OpenTelemetryAuditStreamConfiguration existingOpenTelemetryConfig:
                        target.StreamConfiguration = MapOtelConfiguration(openTelemetryResource, existingOpenTelemetryConfig);
                        break;
                }
            }

            // Both are replaced unconditionally, not merged.
            target.Active = command.Active;
            target.Description = command.Description;
        }

        static bool HasProviderChanged(IAuditStreamConfigurationResource newConfig, IAuditStreamConfiguration existingConfig)
        {
            // True unless both sides are the same provider type: Splunk with Splunk, SumoLogic
            // with SumoLogic, or OpenTelemetry with OpenTelemetry.
            return !((newConfig is SplunkAuditStreamConfigurationResource && existingConfig is SplunkAuditStreamConfiguration) ||
                     (newConfig is SumoLogicAuditStreamConfigurationResource && existingConfig is SumoLogicAuditStreamConfiguration) ||
                     (newConfig is OpenTelemetryAuditStreamConfigurationResource && existingConfig is OpenTelemetryAuditStreamConfiguration));
        }

        /// <summary>
        /// Builds a new configuration with nothing carried over, so a Splunk token or OpenTelemetry
        /// secret not sent in the command ends up null. An unrecognised resource type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static IAuditStreamConfiguration MapStreamConfiguration(IAuditStreamConfigurationResource source)
        {
            return source switch
            {
                SplunkAuditStreamConfigurationResource splunk => new SplunkAuditStreamConfiguration(
                    splunk.SplunkEndpoint,
                    splunk.SplunkEventCollectorToken?.NewValue.ToSensitiveString()),
                SumoLogicAuditStreamConfigurationResource sumoLogic => new SumoLogicAuditStreamConfiguration(
                    sumoLogic.SumoLogicEndpoint.NewValue.ToSensitiveString()),
                OpenTelemetryAuditStreamConfigurationResource otel => new OpenTelemetryAuditStreamConfiguration(
                    otel.OpenTelemetryEndpoint,
                    otel.OpenTelemetryProtocol,
                    otel.OpenTelemetryHeaders.AsReadOnly(),
                    otel.OpenTelemetrySecret?.NewValue.ToSensitiveString()),
                null => null,
                _ => throw new ArgumentOutOfRangeException($"Unknown audit stream configuration {source.GetType()}")
            };
        }

        static SplunkAuditStreamConfiguration MapSplunkConfiguration(SplunkAuditStreamConfigurationResource source, SplunkAuditStreamConfiguration target)
        {
            // If the resource has no token, the stored token is kept, so the client need not
            // resend it.
            var token = source.SplunkEventCollectorToken?.NewValue.ToSensitiveString() ?? target.SplunkEventCollectorToken;
            return new SplunkAuditStreamConfiguration(source.SplunkEndpoint, token);
        }

        static SumoLogicAuditStreamConfiguration MapSumoLogicConfiguration(SumoLogicAuditStreamConfigurationResource source, SumoLogicAuditStreamConfiguration target)
        {
            // The endpoint is treated as sensitive and falls back to the stored value in the same
            // way.
            var endpoint = source.SumoLogicEndpoint?.NewValue.ToSensitiveString() ?? target.SumoLogicEndpoint;
            return new SumoLogicAuditStreamConfiguration(endpoint);
        }

        static OpenTelemetryAuditStreamConfiguration MapOtelConfiguration(OpenTelemetryAuditStreamConfigurationResource source, OpenTelemetryAuditStreamConfiguration target)
        {
            // Unlike Splunk and SumoLogic, the secret is cleared when the secret is absent or
            // HasValue is false. Only when HasValue is true does a null mapped value fall back to
            // the stored secret.
            var secret = source.OpenTelemetrySecret?.HasValue == true
                ? source.OpenTelemetrySecret.NewValue.ToSensitiveString() ?? target.Secret
                : null;
            // Endpoint, protocol and headers are always taken from the command.
            return new OpenTelemetryAuditStreamConfiguration(
                source.OpenTelemetryEndpoint,
                source.OpenTelemetryProtocol,
                source.OpenTelemetryHeaders.AsReadOnly(),
                secret);
        }
    }
}
