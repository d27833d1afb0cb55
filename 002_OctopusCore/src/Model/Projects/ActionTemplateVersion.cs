using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Variables;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects;

#nullable disable
/// <summary>
/// A stored copy of an action template as it stood at one version. It keeps the id of the
/// template it was taken from (LatestActionTemplateId) and never changes afterwards, apart from
/// the space it lives in and its logo.
/// </summary>
public class ActionTemplateVersion : Aggregate, IActionTemplate, IDeepCloneable<ActionTemplateVersion>
{
    /// <summary>
    /// Every [NotMapped] property below reads this object, stored as a single JSON column.
    /// </summary>
    protected JsonData Json { get; private set; } = new();

    /// <summary>
    /// For Entity Framework and the serializer, which fill in every property afterwards.
    /// </summary>
    [JsonConstructor]
    ActionTemplateVersion()
    {
    }

    /// <summary>
    /// Copies the template's values as they are now; collections are deep cloned so later edits
    /// to the template never reach the snapshot.
    /// </summary>
    public ActionTemplateVersion(ActionTemplate source, ActionTemplateId id)
    {
        Id = id.Value;
        LatestActionTemplateId = source.Id;
        Name = source.Name;
        Version = source.Version;
        ActionType = source.ActionType;
        CommunityActionTemplateId = source.CommunityActionTemplateId;
        SpaceId = source.SpaceId;
        Description = source.Description;
        ImmutableId = source.ImmutableId;
        LogoAttachmentKey = source.LogoAttachmentKey;
        LogoAttachmentMimeType = source.LogoAttachmentMimeType;
        Properties = source.Properties.DeepClone();
        Packages = source.Packages.DeepClone();
        Json.GitDependencies = new GitDependencyCollection(source.GitDependencies.DeepClone());
        Json.Parameters = source.Parameters.Select(x => x.DeepClone()).ToList();
        StepPackageVersion = source.StepPackageVersion;
        Inputs = source.Inputs?.DeepClone();
    }

    ActionTemplateVersion(ActionTemplateVersion source) : base(source)
    {
        Id = source.Id;
        LatestActionTemplateId = source.LatestActionTemplateId;
        Name = source.Name;
        Version = source.Version;
        ActionType = source.ActionType;
        CommunityActionTemplateId = source.CommunityActionTemplateId;
        SpaceId = source.SpaceId;
        Json = source.Json.DeepClone();
    }

    public string Id { get; private set; }

    /// <summary>
    /// The id of the action template this version was taken from.
    /// </summary>
    public string LatestActionTemplateId { get; private set; }

    public string Name { get; private set; }

    public int Version { get; private set; }

    public string ActionType { get; private set; }

    public string CommunityActionTemplateId { get; private set; }

    public SpaceId SpaceId { get; private set; }

    [NotMapped]
    public string Description
    {
        get => Json.Description;
        private set => Json.Description = value;
    }

    [NotMapped]
    public Guid ImmutableId
    {
        get => Json.ImmutableId;
        private set => Json.ImmutableId = value;
    }

    [NotMapped]
    public LogoAttachmentKey LogoAttachmentKey
    {
        get => Json.LogoAttachmentKey;
        private set => Json.LogoAttachmentKey = value;
    }

    [NotMapped]
    public LogoAttachmentMimeType LogoAttachmentMimeType
    {
        get => Json.LogoAttachmentMimeType;
        private set => Json.LogoAttachmentMimeType = value;
    }

    [JsonIgnore]
    [NotMapped]
    public IEnumerable<AttachmentReference> AttachmentReferences
    {
        get
        {
            if (LogoAttachmentKey != null)
                yield return new AttachmentReference { Key = LogoAttachmentKey.Value };
        }
    }

    [NotMapped]
    public PropertiesDictionary Properties
    {
        get => Json.Properties;
        private set => Json.Properties = value;
    }

    [NotMapped]
    public PackageReferenceCollection Packages
    {
        get => Json.Packages;
        private set => Json.Packages = value;
    }

    [NotMapped]
    public ReadOnlyGitDependencyCollection GitDependencies => Json.GitDependencies.AsReadOnly();

    [NotMapped]
    public IReadOnlyList<ActionTemplateParameter> Parameters => Json.Parameters;

    [JsonIgnore]
    [NotMapped]
    public string StepPackageId => ActionType;

    [NotMapped]
    public string StepPackageVersion
    {
        get => Json.StepPackageVersion;
        private set => Json.StepPackageVersion = value;
    }

    [NotMapped]
    public StepPackageInputs Inputs
    {
        get => Json.Inputs;
        private set => Json.Inputs = value;
    }

    public bool IsBasedOnCommunityTemplate()
        => !CommunityActionTemplateId.IsNullOrEmpty();

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    public void RemoveLogo()
    {
        LogoAttachmentKey = null;
        LogoAttachmentMimeType = null;
    }

    public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
    {
        LogoAttachmentKey = key;
        LogoAttachmentMimeType = mimeType;
    }

    public ActionTemplateVersion DeepClone() => new(this);
    IActionTemplate IDeepCloneable<IActionTemplate>.DeepClone() => DeepClone();

    /// <summary>
    /// The same JSON shape as the template's own column.
    /// </summary>
    public class JsonData : ActionTemplate.JsonData
    {
        public JsonData()
        {
        }

        JsonData(JsonData source) : base(source)
        {
        }

        public override JsonData DeepClone() => new(this);
    }
}
#nullable restore
