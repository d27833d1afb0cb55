/*
 * Defines the response for a project's common template values as a tree. Each
 * LibraryVariableSetGroup holds TemplateWithValues entries, and each entry pairs a
 * CommonTemplateInfo with its array of CommonTemplateTenantValue. Beside the tree, the response
 * carries two counts and a missing-values flag with the variable set ids behind it. It also
 * carries three lookups that map account, certificate and worker pool ids to names or resources.
 * Every top-level property is settable and marked Required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetCommonTemplateValuesForProjectBffResponse(
    LibraryVariableSetGroup[] variableSets,
    int totalValuesCount,
    int filteredValuesCount,
    bool anyMissingValues,
    string[] missingValueLibraryVariableSetIds,
    Dictionary<AccountId, string> accounts,
    Dictionary<CertificateId, string> certificates,
    Dictionary<WorkerPoolId, WorkerPoolResource> workerPools)
{
    [Required]
    public int TotalValuesCount { get; set; } = totalValuesCount;

    /// <summary>
    /// Set from its own constructor argument; nothing here checks it against TotalValuesCount or
    /// against the number of values in VariableSets.
    /// </summary>
    [Required]
    public int FilteredValuesCount { get; set; } = filteredValuesCount;

    [Required]
    public LibraryVariableSetGroup[] VariableSets { get; set; } = variableSets;

    [Required]
    public bool AnyMissingValues { get; set; } = anyMissingValues;

    /// <summary>
    /// Plain strings holding library variable set ids; the constructor does not check them against
    /// AnyMissingValues.
    /// </summary>
    [Required]
    public string[] MissingValueLibraryVariableSetIds { get; set; } = missingValueLibraryVariableSetIds;

    /// <summary>
    /// Dictionary keys are unique, so each account id maps to exactly one string.
    /// </summary>
    [Required]
    public Dictionary<AccountId, string> Accounts { get; set; } = accounts;

    [Required]
    public Dictionary<CertificateId, string> Certificates { get; set; } = certificates;

    [Required]
    public Dictionary<WorkerPoolId, WorkerPoolResource> WorkerPools { get; set; } = workerPools;
}

/// <summary>
/// LibraryVariableSetGroup and TemplateWithValues expose get-only properties fixed at construction.
/// LibraryVariableSetInfo and CommonTemplateInfo have public setters.
/// </summary>
public class LibraryVariableSetGroup(LibraryVariableSetInfo libraryVariableSet, TemplateWithValues[] templates)
{
    public LibraryVariableSetInfo LibraryVariableSet { get; } = libraryVariableSet;

    public TemplateWithValues[] Templates { get; } = templates;
}

public class LibraryVariableSetInfo
{
    public LibraryVariableSetInfo(string id, string name, string description)
    {
        Id = id;
        Name = name;
        Description = description;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

public class TemplateWithValues(CommonTemplateInfo template, CommonTemplateTenantValue[] values)
{
    public CommonTemplateInfo Template { get; } = template;

    public CommonTemplateTenantValue[] Values { get; } = values;
}

public class CommonTemplateInfo
{
    public CommonTemplateInfo(
        string id,
        string name,
        string label,
        string helpText,
        IDictionary<string, string> displaySettings)
    {
        Id = id;
        Name = name;
        Label = label;
        HelpText = helpText;
        DisplaySettings = displaySettings;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Label { get; set; }
    public string HelpText { get; set; }
    /// <summary>
    /// Typed as the IDictionary interface, so any implementation can be passed in. The constructor
    /// stores the reference it receives.
    /// </summary>
    public IDictionary<string, string> DisplaySettings { get; set; }
}
