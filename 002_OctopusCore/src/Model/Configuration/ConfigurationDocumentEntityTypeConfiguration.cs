/*
 * Tells EF Core how to tell stored configuration documents apart: they share the
 * ConfigurationDocument mapping, and the Id column doubles as the discriminator, so a row's Id
 * alone decides which concrete class it is loaded as. Each listed type is bound to one fixed Id,
 * taken from a constant on the type, a constant on its store, or a literal string. For example, a
 * row with Id "machines" comes back as MachinesConfiguration, and one with
 * CertificateConfiguration.GlobalId comes back as CertificateConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Authentication;
using Octopus.Core.Configuration;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Maintenance;
using Octopus.Data.Model.Configuration;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Configuration.Performance;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Model.Experiences;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.WebPortal;

namespace Octopus.Core.Model.Configuration
{
  public sealed class ConfigurationDocumentEntityTypeConfiguration : IEntityTypeConfiguration<ConfigurationDocument>
  {
    /// <summary>
    /// Because the discriminator is the Id itself, each type here can only be saved under the one
    /// Id listed, which makes each a single document rather than a set of rows.
    /// </summary>
    public void Configure(EntityTypeBuilder<ConfigurationDocument> builder)
    {
      // Every Id in this chain must be distinct, since it is the only thing that picks the type. A
      // new document type needs its own line here, using the same Id it is constructed with, as
      // CertificateConfiguration passes GlobalId to its base. IsComplete(false) tells EF that
      // these values do not cover every Id the column may hold.
      builder
            .HasDiscriminator(c => c.Id)
            .HasValue<ArchiveLimitConfiguration>(ArchiveLimitConfigurationStore.SingletonId)
            .HasValue<AuditStreamConfiguration>("audit-stream")
            .HasValue<AuthenticationConfiguration>(AuthenticationConfigurationStore.SingletonId)
            .HasValue<BehaviouralTelemetryConfiguration>("behavioural-telemetry")
            .HasValue<CertificateConfiguration>(CertificateConfiguration.GlobalId)
            .HasValue<GrpcCertificateConfiguration>(GrpcCertificateConfiguration.SingletonId)
            .HasValue<DeprecationsConfiguration>(DeprecationsConfiguration.SingletonId)
            .HasValue<DynamicExtensionsChecksConfiguration>(DynamicExtensionsChecksConfiguration.SingletonId)
            .HasValue<DynamicExtensionsFeaturesConfiguration>(DynamicExtensionsFeaturesConfiguration.SingletonId)
            .HasValue<DynamicExtensionsScriptsConfiguration>(DynamicExtensionsScriptsConfiguration.SingletonId)
            .HasValue<DynamicWorkerPoolConfiguration>(DynamicWorkerPoolConfigurationStore.SingletonId)
            .HasValue<EventRetentionConfiguration>(EventRetentionConfigurationStore.SingletonId)
            .HasValue<FeaturesConfiguration>(FeaturesConfiguration.SingletonId)
            .HasValue<GitHubAppConfiguration>("github-app-instance-registration")
            .HasValue<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId)
            .HasValue<PlatformHubConnectionConfiguration>("platformhubconnection")
            .HasValue<Installation.License>(Installation.License.CurrentId)
            .HasValue<MachinesConfiguration>("machines")
            .HasValue<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId)
            .HasValue<PathConfiguration>(PathConfigurationStore.SingletonId)
            .HasValue<Performance.PerformanceConfiguration>("performance")
            .HasValue<RetentionDefaultConfiguration>("retention-default")
            .HasValue<RetentionPoliciesConfiguration>(RetentionPoliciesConfigurationStore.SingletonId)
            .HasValue<ScheduleConfiguration>(ScheduleConfiguration.SingletonId)
            .HasValue<ServerConfiguration>(ServerConfiguration.SingletonId)
            .HasValue<ServerTaskRetentionConfiguration>("servertaskretention")
            .HasValue<SigningKeyConfiguration>("signing-key")
            .HasValue<Smtp.SmtpConfiguration>(Smtp.SmtpConfiguration.SingletonId)
            .HasValue<WebPortalConfiguration>(WebPortalConfiguration.SingletonId)
            .HasValue<UpgradeConfiguration>(UpgradeConfiguration.SingletonId)
            .HasValue<UpgradeAvailability>(UpgradeAvailability.SingletonId)
            .HasValue<TelemetryConfiguration>("telemetry")
            .HasValue<ExperiencesConfiguration>("experiences")
            .HasValue<OpenTelemetryTraceFileExportConfiguration>("opentelemetry-trace-file-export")
            .IsComplete(false);
    }
  }
}
