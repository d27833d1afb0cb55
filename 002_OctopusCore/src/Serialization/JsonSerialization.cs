/*
 * Builds Json.NET serializer settings for API responses and for upgrade scripts.
 * GetBasicWebResponseSerializerSettings creates the base converter list.
 * CreateApiSerializerSettings adds the standalone API converters to it and then runs an optional
 * callback. The instance method GetApiSerializerSettings uses that callback to add converters that
 * need the registries and services injected through the constructor. Json.NET uses the first
 * converter in the list whose CanConvert accepts a type, so the order in which these methods
 * append converters decides which one wins.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Autofac;
using NodaTime.Serialization.JsonNet;
using Octopus.Core.Accounts;
using Octopus.Core.Converters;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Converters;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Itsm;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Converters;
using EndpointConverter = Octopus.Core.Serialization.Resources.EndpointConverter;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.Json;
using Octopus.Core.Serialization.Resources;
using Octopus.Core.Serialization.Yaml;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.TinyTypes.Json;
using Serilog;
using YamlDotNet.Serialization.NamingConventions;

namespace Octopus.Core.Serialization
{
    public class JsonSerialization
    {
        /// <summary>
        /// Held only so they can be passed into the converters that GetApiSerializerSettings
        /// creates; the static methods have no access to them.
        /// </summary>
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        readonly IVariableTypeRegistry variableTypeRegistry;
        readonly IStepPackageInputsResourceService stepPackageInputsResourceService;
        readonly IStepPackageInputsResourceJsonSerializer stepPackageInputsResourceJsonSerializer;

        public JsonSerialization(AccountTypeRegistry accountTypeRegistry, IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry, IVariableTypeRegistry variableTypeRegistry, IStepPackageInputsResourceService stepPackageInputsResourceService, IStepPackageInputsResourceJsonSerializer stepPackageInputsJsonSerializerResource)
        {
            this.accountTypeRegistry = accountTypeRegistry;
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.variableTypeRegistry = variableTypeRegistry;
            this.stepPackageInputsResourceService = stepPackageInputsResourceService;
            this.stepPackageInputsResourceJsonSerializer = stepPackageInputsJsonSerializerResource;
        }
        
        [Obsolete("Please take a constructor dependency on the ApiContractSerializer instead.")]
        public JsonSerializerSettings GetApiSerializerSettings(HrefConverter? customHrefConverter = null)
        {
            // The callback runs after the basic and standalone converters are already in place.
            // Every converter appended here therefore sits after them and only handles types that
            // none of those earlier converters accept.
            return CreateApiSerializerSettings(customHrefConverter, settings =>
            {                
                // One wire converter for each resource type that carries step package inputs; all
                // of them share the same service and serializer instances.
                settings.Converters.Add(new StepPackageInputsContainerWireJsonConverter<DeploymentActionResource>(stepPackageInputsResourceService, stepPackageInputsResourceJsonSerializer));
                settings.Converters.Add(new StepPackageInputsContainerWireJsonConverter<StepPackageEndpointResource>(stepPackageInputsResourceService, stepPackageInputsResourceJsonSerializer));
                settings.Converters.Add(new StepPackageInputsContainerWireJsonConverter<ActionTemplateResource>(stepPackageInputsResourceService, stepPackageInputsResourceJsonSerializer));
                settings.Converters.Add(new StepPackageInputsContainerWireJsonConverter<CommunityActionTemplateResource>(stepPackageInputsResourceService, stepPackageInputsResourceJsonSerializer));
                
                settings.Converters.Add(new EndpointConverter(deploymentTargetTypeRegistry));
                settings.Converters.Add(new AccountDetailsResourceConverter(accountTypeRegistry));
                
                // VariableTypeConverter is inserted ahead of TinyTypeJsonConverter rather than
                // appended. For a type both converters accept, it is found first; if it were
                // appended, the tiny type converter from the basic list would be matched first.
                settings.AddConverterBefore(new VariableTypeConverter(variableTypeRegistry), typeof(TinyTypeJsonConverter));
            });
        }

        /// <summary>
        /// Static and free of injected state, so it can be called without a container. When
        /// customHrefConverter is null, a new HrefConverter is created for each call.
        /// </summary>
        public static JsonSerializerSettings GetBasicWebResponseSerializerSettings(HrefConverter? customHrefConverter = null)
        {
            var hrefConverter = customHrefConverter ?? new HrefConverter();
            
            var apiSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };

            // A new collection is filled and then assigned to the settings. Later Converters.Add
            // calls in CreateApiSerializerSettings append to this same collection, after these
            // entries.
            var converters = new JsonConverterCollection();
            
            converters.Add(new UntypedReferenceCollectionJsonConverter());
            converters.Add(new ReferenceCollectionJsonConverter());
            converters.Add(new ReadOnlyReferenceCollectionJsonConverter());
            converters.Add(new Octopus.Core.Git.GitRefJsonConverter());
            // Comes after the reference collection and Git ref converters, so those win for any
            // type they accept. GetApiSerializerSettings inserts VariableTypeConverter relative to
            // this entry.
            converters.Add(new TinyTypeJsonConverter());
            converters.Add(new StringEnumConverter());
            // Writes DateTime values with literal separators, millisecond precision and the K
            // specifier. K appends the offset for local values, Z for UTC values and nothing for
            // unspecified ones.
            converters.Add(new IsoDateTimeConverter { DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK" });
            converters.Add(new SimplifiedLocalDateConverter());
            converters.Add(new PropertyValueResource.PropertyValueJsonConverter());
            converters.Add(hrefConverter);

            apiSettings.Converters = converters;
            return apiSettings;    
        }

        /// <summary>
        /// The steps run in a fixed order: basic converters, then standalone API converters, then
        /// the callback, which can see and change everything added before it. With a null callback,
        /// the result holds only the basic and standalone converters. Each call returns a new
        /// settings object.
        /// </summary>
        public static JsonSerializerSettings CreateApiSerializerSettings(HrefConverter? customHrefConverter = null, Action<JsonSerializerSettings>? configureSettings = null)
        {
            var basicSettings = GetBasicWebResponseSerializerSettings(customHrefConverter);
            AddStandaloneApiConverters(basicSettings);

            configureSettings?.Invoke(basicSettings);

            return basicSettings;
        }

        /// <summary>
        /// Adds converters that need no injected services. Because they come after every basic
        /// converter, none of them is used for a type that an earlier basic entry, such as
        /// StringEnumConverter, already accepts.
        /// </summary>
        static void AddStandaloneApiConverters(JsonSerializerSettings settings)
        {
            settings.Converters.Add(NodaConverters.DurationConverter);
            settings.Converters.Add(new ControlConverter());
            settings.Converters.Add(new ProcessElementResourceConverter());
            settings.Converters.Add(new Octopus.Core.Serialization.Resources.TriggerActionConverter());
            settings.Converters.Add(new Octopus.Core.Serialization.Resources.TriggerFilterConverter());
            settings.Converters.Add(new Octopus.Kubernetes.EndpointWithMultipleAuthenticationConverter());
            settings.Converters.Add(new ProjectImportSourceConverter());
            settings.Converters.Add(new PersistenceSettingsJsonConverter());
            settings.Converters.Add(new GitRepositoryAccessCredentialJsonConverter());
            settings.Converters.Add(new GitCredentialDetailsJsonConverter());
            settings.Converters.Add(new SmtpCredentialDetailsJsonConverter());
            settings.Converters.Add(new PersistenceSettingsResourceJsonConverter());
            settings.Converters.Add(new GitCredentialUsageResourceJsonConverter());
            settings.Converters.Add(new GitCredentialDetailsResourceJsonConverter());
            settings.Converters.Add(new CertificateMetadataJsonConverter());
            settings.Converters.Add(new StepPackageInputsResourceJsonConverter());
            settings.Converters.Add(new StepPackageInputsJsonConverter());
            settings.Converters.Add(new PermissiveInstantJsonConverter());
            settings.Converters.Add(new CrossPlatformDateTimeZoneJsonConverter());
            settings.Converters.Add(new AuditStreamConfigurationConverter());
            settings.Converters.Add(new ChangeRequestSettingsJsonConverter());
            settings.Converters.Add(new Octopus.Core.Serialization.Resources.RecurringScheduleConverter());
            settings.Converters.Add(new SmtpCredentialDetailsResourceConverter());
            // Generic converters are added once per closed type, so the ordinary and the platform
            // hub variants of account resources and commands each get their own instance.
            settings.Converters.Add(new AccountResourceConverter<AccountResource>());
            settings.Converters.Add(new AccountResourceConverter<PlatformHubAccountResource>());
            settings.Converters.Add(new TentacleEndpointConfigurationResourceConverter());
            settings.Converters.Add(new ModifyFeedCommandConverter());
            settings.Converters.Add(new CreateFeedCommandConverter());
            settings.Converters.Add(new AccountCommandConverter<CreateAccountCommand>());
            settings.Converters.Add(new AccountCommandConverter<ModifyAccountCommand>());
            settings.Converters.Add(new AccountCommandConverter<CreatePlatformHubAccountCommand>());
            settings.Converters.Add(new AccountCommandConverter<ModifyPlatformHubAccountCommand>());
            settings.Converters.Add(new FeedConverter());
            settings.Converters.Add(new Octopus.Core.Serialization.Resources.WorkerPoolConverter());
            settings.Converters.Add(new ModifyDefaultRetentionPolicyCommandConverter());
            settings.Converters.Add(new ReleaseRetentionPolicyJsonConverter());
            settings.Converters.Add(new ProcessTemplateUsageParameterValueResourceConverter());
        }

        /// <summary>
        /// Upgrade-script settings that share no converters with the API settings.
        /// TypeNameHandling.Auto writes a type name only where the runtime type differs from the
        /// declared type. The simple assembly format leaves out version details, and RoundtripKind
        /// keeps each DateTime's Kind through a write and a read.
        /// </summary>
        public static JsonSerializerSettings GetUpgradeScriptSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                Converters = { new StringEnumConverter(), new VersionConverter(), new OctopusVersionConverter(), new TinyTypeJsonConverter() }
            };
        }
    }
}
