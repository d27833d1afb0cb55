/*
 * Aggregate that holds one project's templated parameter values, split into four lists (string,
 * package, sensitive and project parameter values). The lists live in the nested JsonColumn, which
 * the entity configuration maps to a single JSON column; the public list properties are unmapped
 * pass-throughs to it. The Id may be a database id or a git id, and ProjectPath and the legacy
 * name are derived from whichever kind it is. DeepClone keeps the same identifiers and deep-clones
 * the JsonColumn, so changes to the clone's lists do not reach the original.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects
{
    [CompoundId("templatedprojectvalues")]
    [Table("TemplatedProjectValues")]
    [CanBeVersionControlled]
    public partial class TemplatedProjectValues : Aggregate, IDocument<TemplatedProjectValuesIdentifier>, IDeepCloneable<TemplatedProjectValues>, IHaveProject, IMayHaveSpace, IHaveParameterValues, IContributeAuditFilterDocumentTypes
    {
        /// <summary>
        /// Shared by the id strings built in GetIdStringForOwner and by the audit filter keys.
        /// </summary>
        internal const string CompoundIdPrefix = "templatedprojectvalues";

        [JsonIgnore]
        internal JsonColumn Json { get; set; } = new();

        public TemplatedProjectValues()
        {
        }

        /// <summary>
        /// The explicit new JsonColumn gives every instance built this way four empty lists.
        /// </summary>
        public TemplatedProjectValues(TemplatedProjectValuesIdentifier id, ProjectId projectId, SpaceId spaceId)
        {
            Id = id;
            ProjectId = projectId;
            SpaceId = spaceId;
            Json = new JsonColumn();
        }

        /// <summary>
        /// A database id uses this entity's ProjectId, a git id uses its own ProjectId together
        /// with its GitRef, a null Id (possible after the parameterless constructor) gives null,
        /// and any other identifier type throws.
        /// </summary>
        [JsonIgnore]
        public ProjectPath? ProjectPath => Id switch
        {
            TemplatedProjectValuesDatabaseId dbId => ProjectPathExtensionMethods.ToProjectPath(ProjectId),
            TemplatedProjectValuesGitId gitId => ProjectPathExtensionMethods.ToProjectPath((gitId.ProjectId, gitId.GitRef)),
            null => null,
            _ => throw new InvalidOperationException($"Unrecognised {nameof(DeploymentProcessIdentifier)} of type {Id.GetType()}")
        };

        /// <summary>
        /// For example, a project id whose Value is "Projects-1" gives
        /// "templatedprojectvalues-Projects-1".
        /// </summary>
        public static string GetIdStringForOwner(ProjectId projectId)
        {
            return $"{CompoundIdPrefix}-{projectId.Value}";
        }

        public TemplatedProjectValuesIdentifier Id { get; private set; }

        /// <summary>
        /// Id may be null here, in which case the name ends with a trailing space.
        /// </summary>
        [NotMapped]
        string INamed.Name => $"{nameof(TemplatedProjectValues)} {Id?.ToLegacyStringId()}";

        public ProjectId ProjectId { get; private set; }

        public SpaceId SpaceId { get; private set; }

        /// <summary>
        /// Returns the live list inside Json, so Add and Clear calls on it change what gets
        /// persisted; assigning a new Json changes which list this returns.
        /// </summary>
        [NotMapped]
        [OclName("parameter")]
        public List<StringParameterValue> ParameterValues => Json.ParameterValues;

        [NotMapped]
        [OclName("package_parameter")]
        public List<PackageParameterValue> PackageParameterValues => Json.PackageParameterValues;

        [NotMapped]
        public List<SensitiveParameterValue> SensitiveParameterValues => Json.SensitiveParameterValues;

        [NotMapped]
        [OclName("project_parameter")]
        public List<ProjectParameterValue> ProjectParameterValues => Json.ProjectParameterValues;

        /// <summary>
        /// Returns this so the call can be chained.
        /// </summary>
        public TemplatedProjectValues ClearParameterValues()
        {
            ParameterValues.Clear();
            PackageParameterValues.Clear();
            SensitiveParameterValues.Clear();
            ProjectParameterValues.Clear();

            return this;
        }

        public void AddParameterValue(StringParameterValue parameterValue)
        {
            ParameterValues.Add(parameterValue);
        }

        public void AddPackageParameterValue(PackageParameterValue packageParameterValue)
        {
            PackageParameterValues.Add(packageParameterValue);
        }

        public void AddSensitiveParameterValue(SensitiveParameterValue parameterValue)
        {
            SensitiveParameterValues.Add(parameterValue);
        }

        public void AddProjectParameterValue(ProjectParameterValue parameterValue)
        {
            ProjectParameterValues.Add(parameterValue);
        }

        /// <summary>
        /// Static list of key prefixes that this type contributes to audit filtering.
        /// </summary>
        [JsonIgnore]
        public static string[] AuditFilterDocumentTypeKeys { get; } = { CompoundIdPrefix };

        /// <summary>
        /// Only Json is deep-cloned; the identifier values are the same instances as on the source.
        /// </summary>
        public TemplatedProjectValues DeepClone()
        {
            return new TemplatedProjectValues(Id, ProjectId, SpaceId)
            {
                Json = Json.DeepClone()
            };
        }

        [GenerateIDeepCloneable]
        public partial class JsonColumn : IDeepCloneable<JsonColumn>
        {
            /// <summary>
            /// Each list starts empty.
            /// </summary>
            public JsonColumn()
            {
            }

            /// <summary>
            /// Copy constructor used by DeepClone. Each item is deep-cloned into a new list; a null
            /// source list stays null, because the null-forgiving operator only silences the
            /// compiler.
            /// </summary>
            protected JsonColumn(JsonColumn source)
            {
                ParameterValues = source.ParameterValues?.Select(x => x.DeepClone()).ToList()!;
                PackageParameterValues = source.PackageParameterValues?.Select(x => x.DeepClone()).ToList()!;
                SensitiveParameterValues = source.SensitiveParameterValues?.Select(x => x.DeepClone()).ToList()!;
                ProjectParameterValues = source.ProjectParameterValues?.Select(x => x.DeepClone()).ToList()!;
            }

            public List<StringParameterValue> ParameterValues { get; set; } = new();
            public List<PackageParameterValue> PackageParameterValues { get; set; } = new();
            public List<SensitiveParameterValue> SensitiveParameterValues { get; set; } = new();
            public List<ProjectParameterValue> ProjectParameterValues { get; set; } = new();

            /// <summary>
            /// Virtual so that a derived column type can return its own clone.
            /// </summary>
            public virtual JsonColumn DeepClone()
            {
                return new JsonColumn(this);
            }
        }
    }
}
