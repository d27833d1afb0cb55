/*
 * Holds the parameters stored for one project template at one Git ref, under an identifier built
 * from the slug and that ref. Every constructor leaves Parameters as a list, never null, so
 * callers can iterate it without checking. DeepClone gives a copy whose parameter list can be
 * edited without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProjectTemplates;

[GenerateIEquatable]
[SkipAutomaticAuditing]
[CanBeVersionControlled("parameters")]
public partial class ProjectTemplateParameterSet : ICanBePersisted, IId<ProjectTemplateParameterSetIdentifier>, IHaveProjectTemplateSlug, IDeepCloneable<ProjectTemplateParameterSet>, IEquatable<ProjectTemplateParameterSet>
{
    protected ProjectTemplateParameterSet()
    {
        Parameters = new List<ProjectTemplateParameter>();
    }

    [JsonConstructor]
    protected ProjectTemplateParameterSet(List<ProjectTemplateParameter> parameters)
    {
        // When deserialized JSON has no parameter list, an empty list is used instead; Id is then
        // filled through its public setter.
        Parameters = parameters ?? new List<ProjectTemplateParameter>();
    }

    public ProjectTemplateParameterSet(ProjectTemplateSlug templateSlug, GitRef gitRef, List<ProjectTemplateParameter>? parameters = null)
    {
        // The slug and Git ref go into one identifier, and ProjectTemplateSlug below reads the
        // slug back from it.
        Id = new ProjectTemplateParameterSetIdentifier(templateSlug, gitRef);
        Parameters = parameters ?? new List<ProjectTemplateParameter>();
    }

    public ProjectTemplateParameterSetIdentifier Id { get; set; }

    [Ocl.Converters.OclName("parameter")]
    public List<ProjectTemplateParameter> Parameters { get; set; }

    /// <summary>
    /// Read from Id and not serialized, so it cannot disagree with the identifier.
    /// </summary>
    [JsonIgnore]
    public ProjectTemplateSlug ProjectTemplateSlug => Id.ProjectTemplateSlug;

    /// <summary>
    /// Builds the copy through the protected parameterless constructor, reuses the Id record and
    /// clones each parameter one by one.
    /// </summary>
    public ProjectTemplateParameterSet DeepClone()
        => new()
        {
            Id = Id,
            Parameters = Parameters.Select(p => p.DeepClone()).ToList()
        };
}
