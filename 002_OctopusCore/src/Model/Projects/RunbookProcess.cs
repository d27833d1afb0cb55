/*
 * Keeps a runbook's process as plain deployment steps plus process template usages, with a
 * ProcessOrder list of slugs that puts both kinds into one sequence; all three lists live in the
 * nested JsonColumn. Adding goes through AddStep or AddProcessTemplateUsage, which fill in missing
 * slugs, validate the element and append its slug to the order, so every ordered slug should match
 * exactly one element. GetOrderedProcessElements and GetV1Steps read the process back in that
 * order. Snapshot, Duplicate and ExpandProcessTemplateSteps each build a new process and re-add
 * duplicated or expanded steps through AddSteps. RelatedDocuments scans the actions for ids of
 * other documents they reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using FluentValidation.Results;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Serialization.ExportModel;
using Octopus.CoreUtilities;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects;

[CanBeVersionControlled]
[CompoundId("RunbookProcess")]
public partial class RunbookProcess : IDocument<RunbookProcessIdentifier>,
    IProcess,
    IHaveResolvedSteps,
    IHaveOrderedProcessElements,
    IHaveSteps,
    IIncrementVersion,
    IHaveOwnerId,
    IRelatedDocuments,
    ICanChangeSpace,
    IMayHaveSpace,
    IHaveSnapshots<RunbookProcessIdentifier>,
    IHaveProject,
    IContributeAuditFilterDocumentTypes,
    IExportable<RunbookProcess, RunbookProcessExport>
{
    /// <summary>
    /// Shared by GetIdForOwner and AuditFilterDocumentTypeKeys; for an owner whose id prints as X,
    /// GetIdForOwner returns "RunbookProcess-X".
    /// </summary>
    internal const string CompoundIdPrefix = "RunbookProcess";
    public const int IdMaxLengthOverride = 150;

    [GenerateIDeepCloneable]
    public partial class JsonColumn: IDeepCloneable<JsonColumn>
    {
        public List<DeploymentStep> Steps { get; set; } = new();
        public List<ProcessTemplateUsage> ProcessTemplateUsages { get; set; } = new();
        /// <summary>
        /// Slugs of steps and usages in run order; GetOrderedProcessElements throws if any slug
        /// here matches neither list.
        /// </summary>
        public List<string> ProcessOrder { get; set; } = new();

        public JsonColumn()
        {
        }

        /// <summary>
        /// Steps and usages are deep-cloned and the order is copied into a new list; if a source
        /// list is null, the copy's list is null as well, since the null-conditional skips the
        /// copy.
        /// </summary>
        protected JsonColumn(JsonColumn source)
        {
            Steps = source.Steps?.Select(x => x.DeepClone()).ToList()!;
            ProcessTemplateUsages = source.ProcessTemplateUsages?.Select(x => x.DeepClone()).ToList()!;
            ProcessOrder = source.ProcessOrder?.ToList()!;
        }

        public virtual JsonColumn DeepClone()
        {
            return new JsonColumn(this);
        }
    }

    /// <summary>
    /// Init-only and private, so outside the constructors it can only be replaced inside this
    /// class, as DeepClone does.
    /// </summary>
    private JsonColumn Json { get; init; } = new JsonColumn();

    [JsonIgnore]
    public ValidationResult ValidationResult { get; } = new ValidationResult();

    /// <summary>
    /// Protected so that serialization can build the object before filling its properties.
    /// </summary>
    [JsonConstructor]
    protected RunbookProcess()
    {
    }

    public RunbookProcess(RunbookProcessIdentifier id, SpaceId spaceId)
        : this()
    {
        Id = id;
        SpaceId = spaceId;
    }

    public SpaceId SpaceId { get; private set; }

    public ProjectId ProjectId { get; set; }
    [JsonIgnore]
    public ProjectPath ProjectPath => ProjectId.ToProjectPath();

    /// <summary>
    /// Another name for OwnerId; it is neither serialized nor mapped, so OwnerId is what gets
    /// stored.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public string RunbookId
    {
        get => OwnerId;
        set => OwnerId = value;
    }

    public RunbookProcessIdentifier Id { get; internal set; }
    public string OwnerId { get; set; }

    /// <summary>
    /// Left out of the JSON while false.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool IsFrozen { get; set; }

    public int Version { get; set; }

    /// <summary>
    /// Resolved steps include process template usages, because GetV1Steps maps them into steps
    /// following ProcessOrder.
    /// </summary>
    public IReadOnlyList<DeploymentStep> GetResolvedSteps()
    {
        return GetV1Steps();
    }

    public IEnumerable<DeploymentAction> GetAllResolvedEnabledActions()
    {
        return GetAllResolvedActions().Where(a => !a.IsDisabled);
    }

    public IEnumerable<DeploymentAction> GetAllResolvedActions()
    {
        return GetResolvedSteps().SelectMany(s => s.Actions);
    }

    /// <summary>
    /// Holds only plain steps; steps that come from process templates are kept as usages in
    /// ProcessTemplateUsages instead.
    /// </summary>
    [OclName("step")]
    [NotMapped]
    public IReadOnlyList<DeploymentStep> Steps
    {
        get => Json.Steps;
        protected set => Json.Steps = value.ToList();
    }

    public IReadOnlyList<DeploymentStep> GetV1Steps()
    {
        return this.MapProcessTemplateUsagesToSteps(ProcessOrder);
    }

    public IReadOnlyList<DeploymentAction> GetAllV1Actions()
    {
        return GetV1Steps().SelectMany(s => s.Actions).ToList();
    }

    /// <summary>
    /// Elements are added one at a time, so if an unknown type throws, the elements before it stay
    /// in the process.
    /// </summary>
    public void AddProcessElements(IEnumerable<IProcessElement> processElements)
    {
        foreach (var processElement in processElements)
        {
            switch (processElement)
            {
                case DeploymentStep step:
                    AddStep(step);
                    break;
                case ProcessTemplateUsage processTemplateUsage:
                    AddProcessTemplateUsage(processTemplateUsage);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown process element type: " + processElement.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Slugs are allocated first, against the elements already present, so the new slug is unique
    /// before it goes into ProcessOrder. A process template step is turned into a usage and stored
    /// through AddProcessTemplateUsage; any other step is validated and then appended to both Steps
    /// and ProcessOrder.
    /// </summary>
    public void AddStep(DeploymentStep step)
    {
        step.AllocateUniqueSlugsIfMissing(GetOrderedProcessElements());

        if (step.IsProcessTemplateStep())
        {
            var processTemplateUsage = ProcessStepMapper.MapProcessTemplateStepToProcessTemplateUsage(step);
            AddProcessTemplateUsage(processTemplateUsage);
        }
        else
        {
            this.ValidateProcessElement(step);
            Json.Steps.Add(step);
            Json.ProcessOrder.Add(step.Slug);
        }
    }

    public void AddSteps(IEnumerable<DeploymentStep> steps)
    {
        foreach (var step in steps)
            AddStep(step);
    }

    /// <summary>
    /// Template steps are removed by slug, which drops every usage with that slug; plain steps are
    /// removed by list equality. In both cases ProcessOrder.Remove drops only the first matching
    /// slug.
    /// </summary>
    public void RemoveStep(DeploymentStep step)
    {
        if (step.IsProcessTemplateStep())
        {
            Json.ProcessTemplateUsages.RemoveWhere(r => r.Slug == step.Slug);
            Json.ProcessOrder.Remove(step.Slug);
        }
        else
        {
            Json.Steps.Remove(step);
            Json.ProcessOrder.Remove(step.Slug);
        }
    }

    /// <summary>
    /// All three lists are replaced with new ones rather than emptied, so lists read earlier
    /// through the properties keep their old contents.
    /// </summary>
    public void ClearSteps()
    {
        Json.Steps = new List<DeploymentStep>();
        Json.ProcessTemplateUsages = new List<ProcessTemplateUsage>();
        Json.ProcessOrder = new List<string>();
    }

    [OclName("process_template")]
    [NotMapped]
    public IReadOnlyList<ProcessTemplateUsage> ProcessTemplateUsages
    {
        get => Json.ProcessTemplateUsages;
        protected set => Json.ProcessTemplateUsages = value.ToList();
    }

    /// <summary>
    /// The usage is validated before any missing slug is filled in, which is the reverse of
    /// AddStep; the slug is then appended to the order.
    /// </summary>
    public void AddProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
    {
        this.ValidateProcessElement(processTemplateUsage);
        processTemplateUsage.AllocateUniqueSlugsIfMissing(GetOrderedProcessElements());
        Json.ProcessTemplateUsages.Add(processTemplateUsage);
        Json.ProcessOrder.Add(processTemplateUsage.Slug);
    }

    public void AddProcessTemplateUsages(IEnumerable<ProcessTemplateUsage> processTemplateUsages)
    {
        foreach (var processTemplateUsage in processTemplateUsages)
            AddProcessTemplateUsage(processTemplateUsage);
    }

    /// <summary>
    /// Removes the usage by equality and the first slug in the order that matches it.
    /// </summary>
    public void RemoveProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
    {
        Json.ProcessTemplateUsages.Remove(processTemplateUsage);
        Json.ProcessOrder.Remove(processTemplateUsage.Slug);
    }

    [NotMapped]
    public IReadOnlyList<string> ProcessOrder
    {
        get => Json.ProcessOrder;
        protected set => Json.ProcessOrder = value.ToList();
    }

    /// <summary>
    /// Steps are looked up before usages for each slug. Example: order ["a","b"] with step "a" and
    /// usage "b" returns [step a, usage b]. SingleOrDefault throws if two steps or two usages share
    /// a slug, and a slug matching neither raises DomainException.
    /// </summary>
    public IReadOnlyList<IProcessElement> GetOrderedProcessElements()
    {
        var orderedElements = new List<IProcessElement>();

        foreach (var slug in ProcessOrder)
        {
            var step = Steps.SingleOrDefault(s => s.Slug == slug);
            if (step != null)
            {
                orderedElements.Add(step);
                continue;
            }

            var processTemplateUsage = ProcessTemplateUsages.SingleOrDefault(p => p.Slug == slug);
            if (processTemplateUsage != null)
            {
                orderedElements.Add(processTemplateUsage);
                continue;
            }

            throw new DomainException("Runbook process contains an unknown slug in the process order: " + slug);
        }

        return orderedElements;
    }

    /// <summary>
    /// Built only from Steps, so actions inside process template usages are not included, unlike
    /// GetAllResolvedEnabledActions.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public IEnumerable<DeploymentAction> AllEnabledActions => AllActions.Where(a => !a.IsDisabled);

    [JsonIgnore]
    [NotMapped]
    public IEnumerable<DeploymentAction> AllActions => Steps.SelectMany(s => s.Actions);

    /// <summary>
    /// Lists (id, type) pairs for each document the actions point at.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments
    {
        get
        {
            // A frozen process, as made by Snapshot, counts only enabled actions; an unfrozen one
            // counts all of them.
            var actions = IsFrozen ? AllEnabledActions : AllActions;
            // Materialized once because the action sequence is enumerated for each of the eight
            // categories below.
            var actionsArray = actions.ToArray();

            var environmentsReferencedByActions = actionsArray.SelectMany(a => a.Environments)
                .WhereNotNull()
                .Select(x => x.Value)
                .Select(id => (id, typeof(StaticDeploymentEnvironment)));

            var excludedReferencedEnvironmentsReferencedByActions = actionsArray.SelectMany(a => a.ExcludedEnvironments)
                .WhereNotNull()
                .Select(x => x.Value)
                .Select(id => (id, typeof(StaticDeploymentEnvironment)));

            var channelsReferencedByActions = actionsArray.SelectMany(a => a.Channels)
                .WhereNotNull()
                .Select(x => x.Value)
                .Select(id => (id, typeof(Channel)));

            var tenantTagsReferencedByActions = actionsArray.SelectMany(a => a.TenantTags)
                .WhereNotNull()
                .Select(x => x.Value)
                .Select(id => (id, typeof(TagSet)));

            var actionTemplateReferencesByActions = actionsArray
                .Select(a => a.GetActionTemplateId())
                .WhereNotNull()
                .Select(id => (id, typeof(ActionTemplate)));

            // Null or empty worker pool values are skipped.
            var workerPoolReferencesByActions = actionsArray
                .Select(a => a.WorkerPoolIdOrName?.Value)
                .Where(wp => !string.IsNullOrEmpty(wp))
                .Select(id => (id, typeof(WorkerPool)));

            var teamsReferencedByActions = actionsArray.SelectMany(GetTeams)
                .Select(id => (id, typeof(Team)));

            // Only actions that require an account and whose value passes LooksLikeAnAccountId are
            // counted. This is the only category passed through Distinct, so the other categories
            // can repeat an id.
            var accountsReferencedByActions = actionsArray.Where(a => a.RequiresAccount())
                .Select(a => a.GetAccountIdOrExpression())
                .Where(SpaceAccount.LooksLikeAnAccountId)
                .Select(id => (id, typeof(SpaceAccount)))
                .Distinct();

            return environmentsReferencedByActions
                .Concat(excludedReferencedEnvironmentsReferencedByActions)
                .Concat(channelsReferencedByActions)
                .Concat(tenantTagsReferencedByActions)
                .Concat(actionTemplateReferencesByActions)
                .Concat(workerPoolReferencesByActions)
                .Concat(teamsReferencedByActions)
                .Concat(accountsReferencedByActions);
        }
    }

    /// <summary>
    /// Explicit interface members; the name is the same fixed text for every runbook process.
    /// </summary>
    string IHaveOwnerId.OwnerId => OwnerId;
    string INamed.Name => "Runbook Process";

    /// <summary>
    /// Not serialized and not mapped, so it keeps a value only in memory.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    internal List<ProcessTemplateVersion>? ProcessTemplateVersionSnapshots { get; set; }

    /// <summary>
    /// Changes only SpaceId; Id and the steps stay as they are.
    /// </summary>
    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    public static string GetIdForOwner(RunbookId ownerId)
    {
        return $"{CompoundIdPrefix}-{ownerId}";
    }

    public ProjectId GetProjectId()
    {
        return ProjectId;
    }

    public IHaveSnapshots<RunbookProcessIdentifier> Snapshot()
    {
        // The snapshot id is generated from the current id, the owner and the version, and the
        // snapshot is marked frozen, which narrows RelatedDocuments to enabled actions.
        var snapshot = new RunbookProcess(new RunbookProcessDatabaseId(IdManipulation.GenerateSnapshotId(Id.ToLegacyStringId(), OwnerId, Version)), SpaceId)
        {
            OwnerId = OwnerId,
            IsFrozen = true,
            Version = Version,
            ProjectId = ProjectId
        };

        // Resolved steps are duplicated and added again, so process template steps become usages
        // once more through AddStep.
        snapshot.AddSteps(GetV1Steps().Select(step => step.Duplicate(false)));
        return snapshot;
    }

    public RunbookProcess Duplicate(Runbook newRunbook)
    {
        // A Git runbook id gives a Git process id with the same project, ref and slug; any other
        // id gives a database id built by GetIdForOwner.
        var id = newRunbook.Id switch
        {
            RunbookGitId gitId => (RunbookProcessIdentifier)new RunbookProcessGitId(gitId.ProjectId, gitId.GitRef, gitId.Slug),
            _ => new RunbookProcessDatabaseId(GetIdForOwner(newRunbook.Id.ToLegacyStringId().ToRunbookId()))
        };

        // The copy starts at version 0 and belongs to the new runbook's project and id.
        var duplicatedRunbook = new RunbookProcess(id, SpaceId)
        {
            IsFrozen = IsFrozen,
            Version = 0,
            ProjectId = newRunbook.ProjectId,
            RunbookId = newRunbook.Id.ToLegacyStringId()
        };

        // Unlike Snapshot, which passes false, steps here are duplicated with true.
        duplicatedRunbook.AddSteps(GetV1Steps().Select(r => r.Duplicate(true)));
        return duplicatedRunbook;
    }

    public void IncrementVersion()
    {
        Version++;
    }

    /// <summary>
    /// Collects team ids from four properties: the manual step's responsible teams and the email
    /// To, CC and BCC teams.
    /// </summary>
    static IEnumerable<string> GetTeams(DeploymentAction action)
    {
        var teams = new List<string>();
        teams.AddRange(GetTeamProperty(action, SpecialVariables.Action.Manual.ResponsibleTeamIds));
        teams.AddRange(GetTeamProperty(action, SpecialVariables.Action.Email.ToTeamIds));
        teams.AddRange(GetTeamProperty(action, SpecialVariables.Action.Email.CCTeamIds));
        teams.AddRange(GetTeamProperty(action, SpecialVariables.Action.Email.BccTeamIds));
        return teams;
    }

    /// <summary>
    /// A different step count returns true at once; otherwise the resolved steps of both sides are
    /// serialized to JSON and compared as text, so any serialized difference, order included,
    /// counts as a change.
    /// </summary>
    public bool HasChangedSinceLastSnapshot(IHaveSnapshots<RunbookProcessIdentifier> lastSnapshot)
    {
        var lastSteps = ((IHaveResolvedSteps)lastSnapshot).GetResolvedSteps();
        if (GetResolvedSteps().Count != lastSteps.Count)
            return true;

        var current = JsonConvert.SerializeObject(GetResolvedSteps());
        var previous = JsonConvert.SerializeObject(((IHaveResolvedSteps)lastSnapshot).GetResolvedSteps());

        return current != previous;
    }

    /// <summary>
    /// Yields nothing when the property is missing or has no value. Otherwise it splits on commas
    /// and trims each part: "Teams-1, Teams-2" yields "Teams-1" and "Teams-2", and an empty part
    /// yields an empty string.
    /// </summary>
    static IEnumerable<string> GetTeamProperty(DeploymentAction action, string name)
    {
        if (!action.Properties.TryGetValue(name, out var value))
            yield break;

        if (!value.HasValue)
            yield break;

        var ids = value.Value.Split(',');
        foreach (var id in ids)
            yield return id.Trim();
    }

    public void ReplaceSteps(IReadOnlyList<IProcessElement> newSteps)
    {
        // Runs on the incoming elements before they are added.
        this.SetUseBundledToolsForExecutionContainerActions(newSteps);
        ClearSteps();
        AddProcessElements(newSteps);
        // Must come after AddProcessElements, because it goes through AllActions of the new steps
        // and sets RunOnServer on those that have a worker pool.
        RunbookExtensions.SetRunOnServerForWorkerPoolActions(this);
    }

    public RunbookProcess ExpandProcessTemplateSteps(List<ProcessTemplateStepReference> processTemplateStepReferences)
    {
        // Keeps the same Id and Version, unlike Snapshot and Duplicate, so the result stands for
        // this process with its templates expanded.
        var expandedRunbookProcess = new RunbookProcess(Id, SpaceId)
        {
            OwnerId = OwnerId,
            ProjectId = ProjectId,
            IsFrozen = IsFrozen,
            Version = Version
        };

        expandedRunbookProcess.AddSteps(DeploymentStepProcessTemplateExpander.Expand(GetV1Steps(), processTemplateStepReferences));
        return expandedRunbookProcess;
    }

    /// <summary>
    /// The lists are assigned through the protected setters, so this path skips slug allocation and
    /// validation. The setters copy each list with ToList, which throws ArgumentNullException if a
    /// list in the model is null.
    /// </summary>
    public RunbookProcess(RunbookProcessExport model)
    {
        SpaceId = model.SpaceId;
        ProjectId = model.ProjectId;
        Id = model.Id;
        OwnerId = model.OwnerId;
        IsFrozen = model.IsFrozen;
        Version = model.Version;

        Steps = model.Steps;
        ProcessTemplateUsages = model.ProcessTemplateUsages;
        ProcessOrder = model.ProcessOrder;
    }

    public static RunbookProcess Import(RunbookProcessExport other)
    {
        return new RunbookProcess(other);
    }

    public RunbookProcessExport Export()
    {
        return new RunbookProcessExport(this);
    }

    /// <summary>
    /// Copies the scalar properties and deep-clones the JsonColumn; the clone gets a new empty
    /// ValidationResult.
    /// </summary>
    public RunbookProcess DeepClone()
    {
        return new RunbookProcess
        {
            Id = Id,
            SpaceId = SpaceId,
            OwnerId = OwnerId,
            ProjectId = ProjectId,
            IsFrozen = IsFrozen,
            Version = Version,
            Json = Json.DeepClone()
        };
    }

    /// <summary>
    /// Lists this document type for audit filtering under the compound id prefix.
    /// </summary>
    [JsonIgnore]
    public static string[] AuditFilterDocumentTypeKeys { get; } = {CompoundIdPrefix};

    static class RunbookExtensions
    {
        public static void SetRunOnServerForWorkerPoolActions(RunbookProcess runbookProcess)
        {
            foreach (var action in runbookProcess.AllActions)
            {
                if (action.HasWorkerPoolSet)
                {
                    // Overwrites any existing RunOnServer value on the action.
                    action.Properties[SpecialVariables.Action.RunOnServer] = new PropertyValue("true", false);
                }
            }
        }
    }
}
