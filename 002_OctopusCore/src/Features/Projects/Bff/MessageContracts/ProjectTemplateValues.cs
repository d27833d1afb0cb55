/*
 * Holds a project's template variable values, with a total count, a count after filtering, a flag
 * for any missing value, and the identifiers of the templates that lack values. The single
 * constructor fills all five properties, taking its arguments in a different order from the
 * property declarations.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ActionTemplates.MessageContracts;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

public class ProjectTemplateValues
{
    [Required]
    public int TotalValuesCount { get; set; }
    [Required]
    public int FilteredValuesCount { get; set; }
    [Required]
    public bool AnyMissingValues { get; set; }
    [Required]
    public ProjectTemplateTenantValue[] Variables { get; set; }
    /// <summary>
    /// Lists the parameter identifiers behind AnyMissingValues; the constructor does not check that
    /// the two agree.
    /// </summary>
    [Required]
    public ActionTemplateParameterId[] MissingValueProjectTemplateIds { get; set; }

    public ProjectTemplateValues(
        ProjectTemplateTenantValue[] variables,
        int totalValuesCount,
        int filteredValuesCount,
        bool anyMissingValues,
        ActionTemplateParameterId[] missingValueProjectTemplateIds)
    {
        Variables = variables;
        TotalValuesCount = totalValuesCount;
        FilteredValuesCount = filteredValuesCount;
        AnyMissingValues = anyMissingValues;
        MissingValueProjectTemplateIds = missingValueProjectTemplateIds;
    }
}
