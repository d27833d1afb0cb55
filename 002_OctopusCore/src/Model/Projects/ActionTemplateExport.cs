/*
 * A flat copy of an ActionTemplate made for serialization. Its rich collections become plain
 * dictionaries and lists, and its step package inputs become a JObject, through the same
 * converters that ActionTemplate.Import uses in reverse. Newtonsoft fills a new instance through
 * the parameterless [JsonConstructor]. The other constructor takes a snapshot of a live template,
 * including its LastModified and DataVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Serialization.ExportModel.RuntimeConversion;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects;

[IsExportModelFor(typeof(ActionTemplate))]
public class ActionTemplateExport
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int Version { get; set; }

    public string ActionType { get; set; }

    public string CommunityActionTemplateId { get; set; }

    public SpaceId SpaceId { get; set; }

    public Guid ImmutableId { get; set; }

    public LogoAttachmentKey LogoAttachmentKey { get; set; }
    
    public LogoAttachmentMimeType LogoAttachmentMimeType { get; set; }

    public Dictionary<string, PropertyValue> Properties { get; set; }

    public List<PackageReference> Packages { get; set; }

    public List<GitDependency> GitDependencies { get;  set; }

    public List<ActionTemplateParameter> Parameters { get; set; }

    public string StepPackageVersion { get; set; }

    /// <summary>
    /// Inputs are held as untyped JSON here; StepPackageInputsPropertyConverter converts them in
    /// both directions.
    /// </summary>
    public JObject Inputs { get; set; }

    public DateTimeOffset LastModified { get; set; }

    /// <summary>
    /// Row version bytes taken from the template; ActionTemplate.Import does not read this value
    /// back.
    /// </summary>
    public byte[] DataVersion { get; set; }

    [JsonConstructor]
    public ActionTemplateExport()
    {
    }
    
    public ActionTemplateExport(ActionTemplate input)
    {
        Id = input.Id;
        Name = input.Name;
        Description = input.Description;
        Version = input.Version;
        ActionType = input.ActionType;
        CommunityActionTemplateId = input.CommunityActionTemplateId;
        SpaceId = input.SpaceId;
        ImmutableId = input.ImmutableId;
        LogoAttachmentKey = input.LogoAttachmentKey;
        LogoAttachmentMimeType = input.LogoAttachmentMimeType;
        Properties = PropertiesDictionaryPropertyConverter.Export(input.Properties);
        Packages = PackageReferenceCollectionPropertyConverter.Export(input.Packages);
        GitDependencies = GitDependencyCollectionPropertyConverter.Export(input.GitDependencies);
        Parameters = TemplatesPropertyConverter.Export(input.Parameters);
        StepPackageVersion = input.StepPackageVersion;
        Inputs = StepPackageInputsPropertyConverter.Export(input.Inputs);
        LastModified = input.LastModified;
        // ToArray copies the row version bytes, so the export holds its own array; a null
        // DataVersion stays null.
        DataVersion = input.DataVersion?.ToArray();
    }
}
