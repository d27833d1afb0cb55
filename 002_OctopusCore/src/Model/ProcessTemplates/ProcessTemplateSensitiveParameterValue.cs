/*
 * Entity Framework entity that stores one sensitive value per OCL identifier and process template
 * slug in the PlatformHub schema. The unique constraint rejects a second row with the same
 * identifier and slug. Instances come from the public Create factory because the constructor is
 * protected. The configuration class makes OclIdentifier the primary key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ProcessTemplates;

[Table("ProcessTemplateSensitiveParameterValue", Schema = "PlatformHub")]
[UniqueConstraint("ProcessTemplateSensitiveParameterValue_Slug_OclIdentifier", "A sensitive parameter value with this identifier already exists for this process template", "OclIdentifier", "ProcessTemplateSlug")]
[CanBeInSystemPartition]
public class ProcessTemplateSensitiveParameterValue : IId<ProcessTemplateSensitiveParameterValueId>, IAmExcludedFromAuditFilterDocumentTypes
{
    protected ProcessTemplateSensitiveParameterValue(
        ProcessTemplateSensitiveParameterValueId oclIdentifier,
        string processTemplateSlug,
        SensitiveString value)
    {
        OclIdentifier = oclIdentifier;
        ProcessTemplateSlug = processTemplateSlug;
        Value = value;
    }

    [NotMapped] // This is needed by automatic updates where we want to get the actual ID column as opposed to the Id property
    public ProcessTemplateSensitiveParameterValueId Id => OclIdentifier;

    public ProcessTemplateSensitiveParameterValueId OclIdentifier { get; init; }

    public string ProcessTemplateSlug { get; init; }
    
    public SensitiveString Value { get; init; }

    public static ProcessTemplateSensitiveParameterValue Create(ProcessTemplateSensitiveParameterValueId oclIdentifier, string processTemplateSlug, SensitiveString value)
    {
        return new ProcessTemplateSensitiveParameterValue(oclIdentifier, processTemplateSlug, value);
    }
}

public class ProcessTemplateSensitiveParameterValueEntityTypeConfiguration : IEntityTypeConfiguration<ProcessTemplateSensitiveParameterValue>
{
    public void Configure(EntityTypeBuilder<ProcessTemplateSensitiveParameterValue> builder)
    {
        // The primary key is the OCL identifier, so Id and the key always hold the same value.
        builder.HasKey(p => p.OclIdentifier);
    }
}
