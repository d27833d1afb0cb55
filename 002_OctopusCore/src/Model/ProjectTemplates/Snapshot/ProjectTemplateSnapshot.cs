/*
 * Captures a project template as a name, slug, description and icon, plus one JSON-stored block of
 * steps, process template usages, process order, variables and parameters. The public collection
 * properties read and write straight through the private JsonColumn, so the whole block is held as
 * one unit. ToDeploymentProcess rebuilds a DeploymentProcess for a given project. It walks
 * ProcessOrder and resolves each slug to either a step or a process template usage.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot;

public partial class ProjectTemplateSnapshot
{
    public const string JsonPropertyName = "Json";

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class JsonColumn
    {
        /// <summary>
        /// Every list starts empty, so a snapshot built with the short constructor still has usable
        /// collections rather than nulls.
        /// </summary>
        public List<ProjectTemplateStepSnapshot> Steps { get; set; } = [];
        public List<ProcessTemplateUsage> ProcessTemplateUsages { get; set; } = [];
        public List<string> ProcessOrder { get; set; } = [];
        public VariableCollection Variables { get; set; } = new();
        public List<ProjectTemplateParameter> Parameters { get; set; } = [];

        public JsonColumn()
        {
        }

        /// <summary>
        /// Each step, usage and parameter is deep-cloned one by one, and any null source collection
        /// stays null in the copy.
        /// </summary>
        protected JsonColumn(JsonColumn source)
        {
            Steps = source.Steps?.Select(x => x.DeepClone()).ToList();
            ProcessTemplateUsages = source.ProcessTemplateUsages?.Select(x => x.DeepClone()).ToList();
            ProcessOrder = source.ProcessOrder?.ToList();
            Variables = source.Variables?.DeepClone();
            Parameters = source.Parameters?.Select(x => x.DeepClone()).ToList();
        }
    }

    private JsonColumn Json { get; init; } = new();

    /// <summary>
    /// Sets only the three descriptive fields. The steps, usages, order, parameters and variables
    /// keep their empty defaults from JsonColumn.
    /// </summary>
    public ProjectTemplateSnapshot(string name, ProjectTemplateSlug slug, string description)
    {
        Name = name;
        Slug = slug;
        Description = description;
    }

    public ProjectTemplateSnapshot(
        string name,
        ProjectTemplateSlug slug,
        string description,
        IReadOnlyList<DeploymentStep> steps,
        IReadOnlyList<ProcessTemplateUsage> processTemplateUsages,
        IReadOnlyList<string> processOrder,
        IReadOnlyList<ProjectTemplateParameter> parameters,
        ReadOnlyVariableCollection variables,
        Icon icon)
    {
        Name = name;
        Slug = slug;
        Description = description;
        // Live DeploymentSteps are turned into step snapshots here. ToDeploymentStep in the
        // extension methods maps them back.
        Steps = steps.Select(ProjectTemplateStepSnapshot.Create).ToList();
        ProcessTemplateUsages = processTemplateUsages;
        ProcessOrder = processOrder;
        Parameters = parameters;
        Variables = variables;
        Icon = icon;
    }

    public string Name { get; init; }
    public ProjectTemplateSlug Slug { get; init; }
    public string Description { get; init; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public Icon Icon { get; init; }

    [NotMapped]
    public IReadOnlyList<ProjectTemplateStepSnapshot> Steps
    {
        get => Json.Steps;
        // ToList stores a new list, so later changes to the caller's collection do not reach the
        // snapshot.
        init => Json.Steps = value.ToList();
    }

    [NotMapped]
    public IReadOnlyList<ProcessTemplateUsage> ProcessTemplateUsages
    {
        get => Json.ProcessTemplateUsages;
        init => Json.ProcessTemplateUsages = value.ToList();
    }

    [NotMapped]
    public IReadOnlyList<string> ProcessOrder
    {
        get => Json.ProcessOrder;
        init => Json.ProcessOrder = value.ToList();
    }

    [JsonIgnore]
    [NotMapped]
    public IReadOnlyList<ProjectTemplateActionSnapshot> AllActions => Steps.SelectMany(s => s.Actions).ToList();

    [JsonIgnore]
    [NotMapped]
    public IReadOnlyList<ProjectTemplateActionSnapshot> AllEnabledActions => AllActions.Where(a => a.IsEnabledAction).ToList();

    [NotMapped]
    public IReadOnlyList<ProjectTemplateParameter> Parameters
    {
        get => Json.Parameters;
        init => Json.Parameters = value.ToList();
    }

    [NotMapped]
    public ReadOnlyVariableCollection Variables
    {
        get => Json.Variables.AsReadOnly();
        // Stored as a mutable VariableCollection inside JsonColumn and handed out read-only by the
        // getter.
        private set => Json.Variables = value.ToVariableCollection();
    }

    public DeploymentProcess ToDeploymentProcess(ProjectReference projectReference)
    {
        var deploymentProcess = new DeploymentProcess(DeploymentProcessDatabaseId.DeriveFromProjectId(projectReference.Id), projectReference.SpaceId)
        {
            // Our DeploymentProcess currently has two fields representing the ProjectId; the old Version 1 way was the
            // ProcessOwner.ProjectId. We need to ensure our deployment process has this set, otherwise it will be
            // unable to be found later, despite retaining its DB Id. These will be combined in future.
            OwnerId = projectReference.Id.Value
        };

        // Slug lookups ignore case, so a ProcessOrder entry "Deploy" finds a step with slug
        // "deploy". Two steps whose slugs differ only in case make ToDictionary throw.
        var stepsBySlug = Steps.ToDictionary(s => s.Slug, StringComparer.OrdinalIgnoreCase);
        var processTemplateUsagesBySlug = ProcessTemplateUsages.ToDictionary(u => u.Slug, StringComparer.OrdinalIgnoreCase);
        var processElements = new List<IProcessElement>();

        // ProcessOrder alone decides which elements appear and in what order. A step or usage
        // whose slug is not listed is left out.
        foreach (var slug in ProcessOrder)
        {
            // Steps are checked before process template usages, so a slug present in both resolves
            // to the step.
            if (stepsBySlug.TryGetValue(slug, out var step))
            {
                processElements.Add(step.ToDeploymentStep());
            }
            else if (processTemplateUsagesBySlug.TryGetValue(slug, out var processTemplateUsage))
            {
                // The usage is deep-cloned so the new process does not share the snapshot's
                // instance.
                processElements.Add(processTemplateUsage.DeepClone());
            }
            else
            {
                throw new DomainException($"Project template snapshot contains an unknown slug in the process order: {slug}");
            }
        }

        deploymentProcess.AddProcessElements(processElements);

        return deploymentProcess;
    }
}
