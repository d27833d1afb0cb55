/*
 * Flat, settable snapshot of a LibraryVariableSet used for export and import; the copy constructor
 * reads each domain property, cloning the templates and the row version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Variables;

[IsExportModelFor(typeof(LibraryVariableSet))]
public class LibraryVariableSetExport
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string VariableSetId { get; set; }
    public SpaceId SpaceId { get; set; }
    public VariableSetContentType ContentType { get; set; }
    public List<ActionTemplateParameter> Templates { get; set; }
    public int Version { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public byte[] DataVersion { get; set; }
    
    [JsonConstructor]
    public LibraryVariableSetExport()
    {
    }

    public LibraryVariableSetExport(LibraryVariableSet input)
    {
        Id = input.Id;
        Name = input.Name;
        Description = input.Description;
        VariableSetId = input.VariableSetId;
        SpaceId = input.SpaceId;
        ContentType = input.ContentType;
        // Deep-cloned so that editing exported templates does not change the source set.
        Templates = TemplatesPropertyConverter.Export(input.Templates);
        Version = input.Version;
        LastModified = input.LastModified;
        // ToArray makes a separate byte array, and a null row version stays null.
        DataVersion = input.DataVersion?.ToArray();
    }
}
