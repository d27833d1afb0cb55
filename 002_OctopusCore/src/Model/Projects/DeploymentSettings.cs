/*
 * Holds a project's deployment settings as one document whose eight option values live in a single
 * nested JsonColumn object. Every public option property reads and writes straight through that
 * column and is marked NotMapped, so EF sees only the column as a whole. Both constructors create
 * the column with defaults first, so Json is non-null unless it is replaced. ProjectPath depends
 * on which identifier kind Id holds. The id string for a project is the "deploymentsettings"
 * prefix joined to the project id with a hyphen.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Cloning;
using Octopus.Core.Model.Environments;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects
{
    [CompoundId("deploymentsettings")]
    [CanBeVersionControlled]
    public class DeploymentSettings : IMayHaveSpace, ICanChangeSpace, ICanBeFullTableCached<DeploymentSettingsIdentifier>, IHaveDataVersion, IHaveProject, IContributeAuditFilterDocumentTypes, INamed, IDocument<DeploymentSettingsIdentifier>
    {
        public const string CompoundIdPrefix = "deploymentsettings";

        /// <summary>
        /// The public constructor chains here, so the defaults are in place before any option
        /// values set afterwards through the property setters overwrite them.
        /// </summary>
        internal DeploymentSettings()
            => Json = new JsonColumn();

        [JsonConstructor]
        public DeploymentSettings(SpaceId spaceId, ProjectId projectId, DeploymentSettingsIdentifier id)
            : this()
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Id = id;
        }

        /// <summary>
        /// Being protected, the column is changed from outside only through the typed properties;
        /// the entity configuration still maps it by the name "Json".
        /// </summary>
        protected JsonColumn Json { get; set; }
        public SpaceId SpaceId { get; private set; }
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// A Git id takes the path from its own project and Git ref, while a database id uses this
        /// document's ProjectId. A null Id gives null, and any other identifier subclass throws.
        /// </summary>
        [JsonIgnore]
        public ProjectPath? ProjectPath => Id switch
        {
            DeploymentSettingsDatabaseId =>
                ProjectId.ToProjectPath(),
            DeploymentSettingsGitId gitId =>
                (gitId.ProjectId, gitId.GitRef).ToProjectPath(),
            null =>
                null,
            _ =>
                throw new InvalidOperationException($"Unrecognised {nameof(DeploymentSettingsIdentifier)} of type {Id.GetType()}")
        };
        // This is the definitive Id for this document type going forward
        public DeploymentSettingsIdentifier Id { get; internal set; }

        [NotMapped]
        public VersioningStrategy VersioningStrategy
        {
            get => Json.VersioningStrategy;
            set => Json.VersioningStrategy = value;
        }

        [NotMapped]
        public string ReleaseNotesTemplate
        {
            get => Json.ReleaseNotesTemplate;
            set => Json.ReleaseNotesTemplate = value;
        }

        [NotMapped]
        public bool DefaultToSkipIfAlreadyInstalled
        {
            get => Json.DefaultToSkipIfAlreadyInstalled;
            set => Json.DefaultToSkipIfAlreadyInstalled = value;
        }

        [NotMapped]
        public DeploymentConnectivityPolicy ConnectivityPolicy
        {
            get => Json.ConnectivityPolicy;
            set => Json.ConnectivityPolicy = value;
        }

        [NotMapped]
        public string DeploymentChangesTemplate
        {
            get => Json.DeploymentChangesTemplate;
            set => Json.DeploymentChangesTemplate = value;
        }

        [NotMapped]
        public GuidedFailureMode DefaultGuidedFailureMode
        {
            get => Json.DefaultGuidedFailureMode;
            set => Json.DefaultGuidedFailureMode = value;
        }

        [NotMapped]
        public bool ForcePackageDownload
        {
            get => Json.ForcePackageDownload;
            set => Json.ForcePackageDownload = value;
        }

        // See SetDefaultValuesToEnsureCompatibilityWithExistingData in CalvaDorDatabaseConfiguration
        [NotMapped]
        public bool FailTargetDiscovery
        {
            get => Json.FailTargetDiscovery;
            set => Json.FailTargetDiscovery = value;
        }

        /// <summary>
        /// The null! initialiser only silences the nullable warning; the store fills DataVersion as
        /// a row version.
        /// </summary>
        [ExcludeFromAuditDiff]
        public byte[] DataVersion { get; private set; } = null!;

        string INamed.Name => $"Settings for project {ProjectId}";

        public void ChangeSpaceId(SpaceId spaceId) => SpaceId = spaceId;
        /// <summary>
        /// For a project id whose Value is "Projects-1", this returns
        /// "deploymentsettings-Projects-1".
        /// </summary>
        public static string GetIdStringForOwner(ProjectId ownerId)
            => CompoundIdPrefix + "-" + ownerId.Value;

        /// <summary>
        /// Uses the same prefix as the compound id, so this key matches the start of every id built
        /// by GetIdStringForOwner.
        /// </summary>
        [JsonIgnore]
        public static string[] AuditFilterDocumentTypeKeys { get; } = { CompoundIdPrefix };

        // This class was historically based upon TinyTypes to gain the "tinytype" json serialization experience, but dapper needed
        // all the properties inline to work nicely with older versions of Octopus, so we've gone the route of copying and pasting the
        // members and reconstituting a larger object from this loose type
        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            /// <summary>
            /// A new settings document gets these defaults: the default version template variable,
            /// deployments allowed with no targets, and guided failure left to the environment. The
            /// two template strings start null and the booleans start false.
            /// </summary>
            public JsonColumn()
            {
                VersioningStrategy = new VersioningStrategy
                {
                    Template = VersioningStrategyExtensions.DefaultVariable
                };
                ConnectivityPolicy = new DeploymentConnectivityPolicy
                {
                    AllowDeploymentsToNoTargets = true
                };
                DefaultGuidedFailureMode = GuidedFailureMode.EnvironmentDefault;
            }

            public VersioningStrategy VersioningStrategy { get; set; }
            public string ReleaseNotesTemplate { get; set; }
            public bool DefaultToSkipIfAlreadyInstalled { get; set; }
            public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; }
            public string DeploymentChangesTemplate { get; set; }
            public GuidedFailureMode DefaultGuidedFailureMode { get; set; }
            public bool ForcePackageDownload { get; set; }
            public bool FailTargetDiscovery { get; set; }

            /// <summary>
            /// Strings, enums and booleans are copied as they stand. The versioning strategy and
            /// connectivity policy go through their own deep-clone routines, so the clone does not
            /// share those objects by reference.
            /// </summary>
            public JsonColumn DeepClone() => new JsonColumn
            {
                VersioningStrategy = VersioningStrategy.DeepClone(),
                ReleaseNotesTemplate = ReleaseNotesTemplate,
                DefaultToSkipIfAlreadyInstalled = DefaultToSkipIfAlreadyInstalled,
                ConnectivityPolicy = Cloning.DeepCloners.DeploymentConnectivityPolicyDeepCloner.DeepClone(ConnectivityPolicy),
                DeploymentChangesTemplate = DeploymentChangesTemplate,
                DefaultGuidedFailureMode = DefaultGuidedFailureMode,
                ForcePackageDownload = ForcePackageDownload,
                FailTargetDiscovery = FailTargetDiscovery
            };
        }
    }
}
