/*
 * Supplies the Json.NET converters that relational storage uses to write and read stored
 * documents. Four of them receive the master key encryption passed in: the property value,
 * variable, sensitive string and sensitive byte array converters. The rest are built without
 * arguments. NodaTime's Duration converter is the shared instance from NodaConverters, not a new
 * object. Besides those, the list covers references, versions, Git and SMTP credentials,
 * certificates, step inputs, endpoints, identifiers, retention policies, schedules, time zones and
 * URIs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NuGet.Protocol;
using NodaTime.Serialization.JsonNet;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Features.Converters;
using Octopus.Core.Features.Features.TentacleEndpointConfiguration;
using Octopus.Core.Git;
using Octopus.Core.Infrastructure.MessageBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Resources;
using Octopus.Core.Model.Itsm;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Security.MasterKey;
using RecurringScheduleConverter = Octopus.Core.Serialization.Resources.RecurringScheduleConverter;
using SensitiveByteArrayConverter = Octopus.Core.Serialization.SensitiveByteArrayConverter;
using SensitiveStringConverter = Octopus.Core.Serialization.SensitiveStringConverter;
using TriggerActionConverter = Octopus.Core.Serialization.TriggerActionConverter;
using TriggerFilterConverter = Octopus.Core.Serialization.TriggerFilterConverter;
using Octopus.Core.Serialization.Json;
using Octopus.Data.Model;
using Octopus.Versioning; // Octopus specific versioning
using Octopus.Kubernetes;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// Holds no state, so one instance can serve any number of serializers.
/// </summary>
public class CommonRelationalStorageSerializerConvertersProvider : IRelationalStorageSerializationConvertersProvider
{
    /// <summary>
    /// Each call builds a new list with new converter instances, apart from the shared Duration
    /// converter. Every converter in that list that needs encryption uses the one
    /// masterKeyEncryption given.
    /// </summary>
    public IEnumerable<JsonConverter> GetConverters(IMasterKeyEncryption masterKeyEncryption)
    {
        // Json.NET takes the first converter in its list whose CanConvert accepts a type. The
        // order of these entries therefore decides which converter wins when two accept the same
        // type. Check for overlap before moving or inserting an entry, above all near the general
        // TentacleEndpointConfigurationConverter and the general StringEnumConverter.
        return
        [
            new ControlConverter(),
            new TriggerFilterConverter(),
            new TriggerActionConverter(),
            new UntypedReferenceCollectionJsonConverter(),
            new ReferenceCollectionJsonConverter(),
            new ReadOnlyReferenceCollectionJsonConverter(),

            // MIGRATED CONVERTERS - START
            new GitRefJsonConverter(),
            new StringEnumConverter(),
            new PropertyValueConverter(masterKeyEncryption),
            new VariableConverter(masterKeyEncryption),
            new VersionConverter(),
            new OctopusVersionConverter(),
            new NuGetVersionConverter(),
            new TentacleEndpointConfigurationConverter(), //BE CAREFUL -- this is a general type, it's used for deployment targets and worker pools, DO NOT use it if you just want worker pools.
            new EndpointWithMultipleAuthenticationResolver(),
            new PersistenceSettingsJsonConverter(),

            new GitRepositoryAccessCredentialJsonConverter(),
            new GitCredentialDetailsJsonConverter(),

            new SmtpCredentialDetailsJsonConverter(),

            //Certificates
            new CertificateMetadataJsonConverter(),
                    
            // Steps
            new StepPackageInputsResourceJsonConverter(),
            new StepPackageInputsJsonConverter(),
                    
            // DeploymentTargets
            new DeploymentTargetMetadataJsonConverter(),

            new MessageBusEventJsonConverter(),
            new DeploymentSettingsIdentifierJsonConverter(),
            new VariableSetIdentifierJsonConverter(),
            new DeploymentProcessIdentifierJsonConverter(),
            new ChangeRequestSettingsJsonConverter(),

            new RunbookIdentifierJsonConverter(),
            new RunbookProcessIdentifierJsonConverter(),

            new PermissiveInstantJsonConverter(),
            NodaConverters.DurationConverter, // have to use the singleton instance as the static converter doesnt play nice when doing a direct reference
            new CrossPlatformDateTimeZoneJsonConverter(),

            new ProjectTriggerExecutionDetailConvertor(),

            new SensitiveStringConverter(masterKeyEncryption),
            new SensitiveByteArrayConverter(masterKeyEncryption),

            new UriJsonConverter(),

            new RecurringScheduleConverter(),

            new AuditStreamConfigurationJsonConverter(),

            new TentacleRetentionPolicyJsonConverter(),
            new ReleaseRetentionPolicyJsonConverter(),
            new RunbookRetentionPolicyJsonConverter()
            
            // MIGRATED CONVERTERS - END
        ];
    }
}
