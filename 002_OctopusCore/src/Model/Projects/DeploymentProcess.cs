/*
 * Holds a project's deployment process as two element lists (plain deployment steps and process
 * template usages) plus a ProcessOrder list of slugs that fixes their sequence, all kept inside
 * one JsonColumn. Adding goes through AddStep and AddProcessTemplateUsage, which fill in missing
 * slugs, validate, then append both the element and its slug; removing drops both again. Resolved
 * (V1) steps are built from all of this in ProcessOrder, and snapshots, template expansion and
 * change detection all work from those resolved steps. RelatedDocuments, the export constructor
 * and DeepClone read or copy the same stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Newtonsoft.Json;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Serialization.ExportModel;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects;

[CanBeVersionControlled]
[CompoundId(CompoundIdPrefix)]
public partial class DeploymentProcess : IProcess, IHaveResolvedSteps, IHaveOrderedProcessElements, IHaveSteps, IIncrementVersion, IHaveOwnerId, IRelatedDocuments, ICanChangeSpace, IMayHaveSpace, IHaveSnapshots<DeploymentProcessIdentifier>, IId<DeploymentProcessIdentifier>, ICanBePersisted, IHaveProject, IDocument<DeploymentProcessIdentifier>, INamed, IContributeAuditFilterDocumentTypes, IExportable<DeploymentProcess, DeploymentProcessExport>, IExportable, IDeepCloneable<DeploymentProcess>
{
    public const int  IdMaxLengthOverride = 150;

    /// <summary>
    /// Shared by the compound id, GetIdStringForOwner and the audit filter keys; for example, owner
    /// "Projects-1" gives "deploymentprocess-Projects-1".
    /// </summary>
    internal const string CompoundIdPrefix = "deploymentprocess";

    /// <summary>
    /// Single store behind the Steps, ProcessTemplateUsages and ProcessOrder properties; every slug
    /// in ProcessOrder must match exactly one stored element, or GetOrderedProcessElements throws.
    /// </summary>
    JsonColumn Json { get; init; } = new JsonColumn();
    
    [Newtonsoft.Json.JsonIgnore]
    public ValidationResult ValidationResult { get; } = new ValidationResult();
    
    /// <summary>
    /// Used for deserialization; Id and SpaceId stay unset, while Json starts with three empty
    /// lists.
    /// </summary>
    [JsonConstructor]
    protected DeploymentProcess()
    {
    }

    public DeploymentProcess(DeploymentProcessIdentifier id, SpaceId spaceId) : this()
    {
        Id = id;
        SpaceId = spaceId;
    }

    public DeploymentProcessIdentifier Id { get; internal set; }

    public string? OwnerId { get; set; }
    
    string? IHaveOwnerId.OwnerId => OwnerId;

    [Newtonsoft.Json.JsonIgnore]
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public ProjectId ProjectId
    {
        // Derived from OwnerId on each read.
        get => OwnerId.ToProjectId();
        // The setter discards its value, so anything assigning ProjectId leaves OwnerId and the
        // stored state unchanged.
        set { }
    }

    [Newtonsoft.Json.JsonIgnore]
    public ProjectPath? ProjectPath => Id switch
    {
        DeploymentProcessDatabaseId => ProjectId.ToProjectPath(),
        DeploymentProcessGitId gitId => (gitId.ProjectId, gitId.GitRef).ToProjectPath(),
        null => null,
        _ => throw new InvalidOperationException($"Unrecognised {nameof(DeploymentProcessIdentifier)} of type {Id.GetType()}")
    };

    /// <summary>
    /// Left out of JSON while false; Snapshot sets it, and RelatedDocuments then only looks at
    /// enabled actions.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool IsFrozen { get; set; }
    
    public int Version { get; set; }
    
    public SpaceId SpaceId { get; private set; }

    public IReadOnlyList<DeploymentStep> GetResolvedSteps()
    {
        // Resolved steps are the V1 steps, so template usages take part here and not only plain
        // steps.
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
    
    [Octopus.Ocl.Converters.OclName("step")]
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IReadOnlyList<DeploymentStep> Steps
    {
        // Holds only plain steps; template-backed steps live in ProcessTemplateUsages, so this can
        // be shorter than GetV1Steps.
        get => Json.Steps;
        protected set => Json.Steps = value.ToList();
    }
    
    public IReadOnlyList<DeploymentStep> GetV1Steps()
    {
        // Passes ProcessOrder to the mapper, so the result is expected to follow slug order rather
        // than the order of the stored lists.
        return this.MapProcessTemplateUsagesToSteps(ProcessOrder);
    }
    
    public IReadOnlyList<DeploymentAction> GetAllV1Actions()
    {
        return GetV1Steps().SelectMany(s => s.Actions).ToList();
    }

    public void AddProcessElements(IEnumerable<IProcessElement> processElements)
    {
        // Elements are added one by one in the given order, so an unknown type throws after
        // earlier elements have already been stored.
        foreach (var newProcessElement in processElements)
        {
            switch (newProcessElement)
            {
                case DeploymentStep deploymentStep:
                    AddStep(deploymentStep);
                    break;
                case ProcessTemplateUsage processTemplateUsage:
                    AddProcessTemplateUsage(processTemplateUsage);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown process element type: " + newProcessElement.GetType().Name);
            }
        }
    }
    
    public void AddStep(DeploymentStep step)
    {
        // Slugs are filled in before branching, because both branches put step.Slug into
        // ProcessOrder.
        step.AllocateUniqueSlugsIfMissing(GetV1Steps());

        if (step.IsProcessTemplateStep())
        {
            // A template-backed step is turned into a usage and stored in ProcessTemplateUsages,
            // not in Steps.
            var processTemplateUsage = ProcessStepMapper.MapProcessTemplateStepToProcessTemplateUsage(step);
            AddProcessTemplateUsage(processTemplateUsage);
        }
        else
        {
            // Validation runs before either list changes, so a rejected step leaves the process
            // untouched.
            this.ValidateProcessElement(step);
            Json.Steps.Add(step);
            // The step and its slug are appended together to keep ProcessOrder matched to Steps.
            Json.ProcessOrder.Add(step.Slug);
        }
    }
    
    public void AddSteps(IEnumerable<DeploymentStep> steps)
    {
        foreach (var step in steps)
        {
            AddStep(step);
        }
    }

    public void RemoveStep(DeploymentStep step)
    {
        if (step.IsProcessTemplateStep())
        {
            // A template step exists here only as a usage, so it is matched by slug rather than by
            // object.
            Json.ProcessTemplateUsages.RemoveWhere(r => r.Slug == step.Slug);
            Json.ProcessOrder.Remove(step.Slug);
        }
        else
        {
            // List.Remove drops only the first matching element, and ProcessOrder.Remove drops
            // only the first matching slug.
            Json.Steps.Remove(step);
            Json.ProcessOrder.Remove(step.Slug);
        }
    }

    public void ClearSteps()
    {
        // Fresh lists replace the old ones rather than clearing them, so lists read earlier
        // through the properties keep their contents.
        Json.Steps = new List<DeploymentStep>();
        Json.ProcessTemplateUsages = new List<ProcessTemplateUsage>();
        Json.ProcessOrder = new List<string>();
    }

        
    [Octopus.Ocl.Converters.OclName("process_template")]
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IReadOnlyList<ProcessTemplateUsage> ProcessTemplateUsages
    {
        get => Json.ProcessTemplateUsages;
        protected set => Json.ProcessTemplateUsages = value.ToList();
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    [Newtonsoft.Json.JsonIgnore]
    internal List<Core.Model.ProcessTemplates.ProcessTemplateVersion> ProcessTemplateVersionSnapshots { get; set; }
    
    public void AddProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
    {
        // Validation runs before any change; slugs are then allocated against both steps and
        // usages, and that allocation throws if ProcessOrder already holds an unknown slug.
        this.ValidateProcessElement(processTemplateUsage);
        processTemplateUsage.AllocateUniqueSlugsIfMissing(GetOrderedProcessElements());
        Json.ProcessTemplateUsages.Add(processTemplateUsage);
        Json.ProcessOrder.Add(processTemplateUsage.Slug);
    }
    
    public void AddProcessTemplateUsages(IEnumerable<ProcessTemplateUsage> processTemplateUsages)
    {
        foreach (var processTemplateUsage in processTemplateUsages)
        {
            AddProcessTemplateUsage(processTemplateUsage);
        }
    }

    public void RemoveProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
    {
        // Removes the usage object, then the first occurrence of its slug in ProcessOrder.
        Json.ProcessTemplateUsages.Remove(processTemplateUsage);
        Json.ProcessOrder.Remove(processTemplateUsage.Slug);
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IReadOnlyList<string> ProcessOrder
    {
        get => Json.ProcessOrder;
        protected set => Json.ProcessOrder = value.ToList();
    }
    
    /// <summary>
    /// Walks ProcessOrder, checking Steps first and then usages; SingleOrDefault throws if two
    /// elements in one list share a slug. Example: order ["a","t"] with step "a" and usage "t"
    /// gives [step a, usage t].
    /// </summary>
    public IReadOnlyList<IProcessElement> GetOrderedProcessElements()
    {
        var result = new List<IProcessElement>();
        
        foreach (var slug in ProcessOrder)
        {
            var step = Steps.SingleOrDefault(s => s.Slug == slug);
            if (step is not null)
            {
                result.Add(step);
                continue;
            }

            var processTemplateUsage = ProcessTemplateUsages.SingleOrDefault(p => p.Slug == slug);
            if(processTemplateUsage is not null)
            {
                result.Add(processTemplateUsage);
                continue;
            }
            
            // A slug with no element anywhere stops the whole walk instead of being skipped.
            throw new Core.Model.Exceptions.DomainException($"Deployment process contains an unknown slug in the process order: {slug}");
        }

        return result;
    }

    [Newtonsoft.Json.JsonIgnore]
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments
    {
        // Draws only on actions in Steps, not template usages, and does not remove duplicates
        // except among account ids.
        get
        {
            // Materialized once so the nine queries below do not each walk Steps again.
            var actionsToConsider = (IsFrozen ? AllEnabledActions : AllActions).ToArray();

            var environments = actionsToConsider
                .SelectMany(a => a.Environments)
                .WhereNotNull()
                .Select(x => (id:x.Value, type:typeof(StaticDeploymentEnvironment)));
            
            var excludedEnvironments = actionsToConsider
                .SelectMany(a => a.ExcludedEnvironments)
                .WhereNotNull()
                .Select(x => (id:x.Value, type:typeof(StaticDeploymentEnvironment)));
            
            // Environment ids found in action properties have no null filter, unlike the other
            // environment lists.
            var propertyEnvironments = actionsToConsider
                .SelectMany(a => a.GetEnvironmentReferencesFromActionProperties())
                .Select(x => (id:x.Value, type:typeof(StaticDeploymentEnvironment)));
            
            var channels = actionsToConsider
                .SelectMany(a => a.Channels)
                .WhereNotNull()
                .Select(x => (id:x.Value, type:typeof(Channel)));
            
            var tenantTags = actionsToConsider
                .SelectMany(a => a.TenantTags)
                .WhereNotNull()
                .Select(x => (id:x.Value, type:typeof(TagSet)));

            var actionTemplates = actionsToConsider
                .Select(a => a.GetActionTemplateId())
                .WhereNotNull()
                .Select(x => (id:x, type:typeof(ActionTemplate)));

            var workerPools = actionsToConsider
                .Select(a => a.WorkerPoolIdOrName)
                .WhereNotNull()
                .Select(x => (id:x.Value, type:typeof(WorkerPool)));

            // Team ids come from comma-separated action properties, as parsed by GetTeams.
            var teams = actionsToConsider
                .SelectMany(GetTeams)
                .Select(x => (id:x, type:typeof(Team)));

            // Only actions that need an account count; values that are not account ids (such as
            // expressions) are dropped before Distinct.
            var actionsRequiringAccounts = actionsToConsider
                .Where(a => a.RequiresAccount())
                .Select(a => a.GetAccountIdOrExpression())

                // Ignore account expressions to avoid roaming upgrades
                .Where(SpaceAccount.LooksLikeAnAccountId)
                .Select(id => (id, type: typeof(SpaceAccount)))
                .Distinct();

            return
                environments
                .Concat(excludedEnvironments)
                .Concat(propertyEnvironments)
                .Concat(channels)
                .Concat(tenantTags)
                .Concat(actionTemplates)
                .Concat(workerPools)
                .Concat(teams)
                .Concat(actionsRequiringAccounts);
        }
    }

    string INamed.Name
    {
        // Fixed display name for every deployment process.
        get => "Deployment process";
    }

    [Newtonsoft.Json.JsonIgnore]
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IEnumerable<DeploymentAction> AllEnabledActions => AllActions.Where(a => !a.IsDisabled);
    
    [Newtonsoft.Json.JsonIgnore]
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IEnumerable<DeploymentAction> AllActions => Steps.SelectMany(s => s.Actions);
    
    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    public static string GetIdStringForOwner(ProjectId ownerId)
    {
        return CompoundIdPrefix + "-" + ownerId.Value;
    }

    public ProjectId GetProjectId()
    {
        return ProjectId;
    }

    public void IncrementVersion()
    {
        // Version is not changed by any of the step mutations here; callers bump it through this
        // method.
        Version++;
    }

    private static IEnumerable<string> GetTeams(DeploymentAction action)
    {
        // Gathers the manual-intervention responsible teams and the email To, CC and BCC teams; a
        // property that is absent adds nothing.
        var teams = new List<string>();

        teams.AddRange(GetTeamProperty(action, Octopus.Variables.Special.SpecialVariables.Action.Manual.ResponsibleTeamIds));
        teams.AddRange(GetTeamProperty(action, Octopus.Variables.Special.SpecialVariables.Action.Email.ToTeamIds));
        teams.AddRange(GetTeamProperty(action, Octopus.Variables.Special.SpecialVariables.Action.Email.CCTeamIds));
        teams.AddRange(GetTeamProperty(action, Octopus.Variables.Special.SpecialVariables.Action.Email.BccTeamIds));

        return teams;
    }
        
    static IEnumerable<string> GetTeamProperty(DeploymentAction action, string name)
    {
        // A value such as "Teams-1, Teams-2" yields "Teams-1" and "Teams-2"; an empty string still
        // yields one empty entry.
        if (action.Properties.TryGetValue(name, out var values))
        {
            if (values.HasValue)
            {
                var splits = values.Value.Split(',');
                foreach (var split in splits)
                    yield return split.Trim();
            }
        }
    }

    public IHaveSnapshots<DeploymentProcessIdentifier> Snapshot()
    {
        // The snapshot gets a new database id generated from this id, owner and version, is
        // frozen, and keeps the same version.
        var snapshotDeploymentProcess = new DeploymentProcess(new DeploymentProcessDatabaseId(IdManipulation.GenerateSnapshotId(Id.ToLegacyStringId(), OwnerId, Version)), SpaceId)
        {
            OwnerId = OwnerId, 
            IsFrozen = true, 
            Version = Version,
        };

        // Duplicated V1 steps go back in through AddStep, so template-backed steps become usages
        // again in the snapshot.
        snapshotDeploymentProcess.AddSteps(GetV1Steps().Select(step => step.Duplicate(false)));

        return snapshotDeploymentProcess;
    }

    public bool HasChangedSinceLastSnapshot(IHaveSnapshots<DeploymentProcessIdentifier> lastSnapshot)
    {
        // The cast throws if the snapshot does not implement IHaveResolvedSteps.
        var lastStepSnapshot = ((IHaveResolvedSteps)lastSnapshot).GetResolvedSteps();
        var currentSteps = GetResolvedSteps();

        // If steps have been added/removed then we know it has changed
        if (currentSteps.Count != lastStepSnapshot.Count)
            return true;

        // Comparing serialized text catches any property or order difference among steps of the
        // same count.
        var currentStepsText = JsonConvert.SerializeObject(GetResolvedSteps());
        var lastStepsText = JsonConvert.SerializeObject(((IHaveResolvedSteps)lastSnapshot).GetResolvedSteps());

        return currentStepsText != lastStepsText;
    }

    public void ReplaceSteps(IReadOnlyList<IProcessElement> newSteps, Octopus.Core.Model.Variables.VariableSet variableSet, Project project)
    {
        // Runs on the incoming elements before they are stored.
        this.SetUseBundledToolsForExecutionContainerActions(newSteps);
        ClearSteps();
        AddProcessElements(newSteps);
        // Must follow AddProcessElements so it sees the new actions; it only covers actions in
        // Steps.
        DeploymentProcessExtensions.SetRunOnServerForWorkerPoolActions(this);
        // Variable scopes are pruned only for projects not persisted in Git.
        if (project.PersistenceSettings is not GitPersistenceSettings)
        {
            // Removes action scopes on variables that point at action ids no longer present.
            DeploymentProcessExtensions.RemoveOrUpdateAnyVariablesThatAreDependentOnActionsThatHaveBeenDeleted(this, variableSet);
        }
    }

    public DeploymentProcess ExpandProcessTemplateSteps(List<Core.Model.ProcessTemplates.ProcessTemplateStepReference> processTemplateStepReferences)
    {
        // Unlike Snapshot, the copy keeps the same Id and frozen state, and this process is left
        // unchanged.
        var expandedDeploymentProcess = new DeploymentProcess(Id, SpaceId)
        {
            OwnerId = OwnerId, 
            IsFrozen = IsFrozen, 
            Version = Version
        };

        expandedDeploymentProcess.AddSteps(
            Core.Features.ProcessTemplates.DeploymentStepProcessTemplateExpander.Expand(GetV1Steps(), processTemplateStepReferences)
        );

        return expandedDeploymentProcess;
    }
    
    public static DeploymentProcess Import(DeploymentProcessExport other)
    {
        return new DeploymentProcess(other);
    }

    public DeploymentProcessExport Export()
    {
        return new DeploymentProcessExport(this);
    }

    public DeploymentProcess(DeploymentProcessExport other)
    {
        // Copies straight into the lists through the property setters, bypassing AddStep, so no
        // validation or slug allocation takes place.
        Id = other.Id;
        SpaceId = other.SpaceId;
        OwnerId = other.OwnerId;
        IsFrozen = other.IsFrozen;
        Version = other.Version;

        Steps = other.Steps;
        ProcessTemplateUsages = other.ProcessTemplateUsages;
        ProcessOrder = other.ProcessOrder;
    }

    public DeploymentProcess DeepClone()
        => new()
        {
            Id = Id,
            SpaceId = SpaceId,
            OwnerId = OwnerId,
            IsFrozen = IsFrozen,
            Version = Version,
            Json = Json.DeepClone()
        };

    [Newtonsoft.Json.JsonIgnore]
    public static string[] AuditFilterDocumentTypeKeys { get; } = { CompoundIdPrefix };

    private static class DeploymentProcessExtensions
    {
        public static void SetRunOnServerForWorkerPoolActions(DeploymentProcess deploymentProcess)
        {
            foreach (var action in deploymentProcess.AllActions)
            {
                // Sets RunOnServer to "true" for actions with a worker pool; other actions are
                // left as they are.
                if (action.HasWorkerPoolSet)
                {
                    action.Properties[Octopus.Variables.Special.SpecialVariables.Action.RunOnServer] = new Octopus.Variables.PropertyValue("true");
                }
            }
        }
    
        public static void RemoveOrUpdateAnyVariablesThatAreDependentOnActionsThatHaveBeenDeleted(
            DeploymentProcess deploymentProcess, Core.Model.Variables.VariableSet variableSet)
        {
            // A set of the current action ids, which RemoveScopeFieldsNotReferencing uses to prune
            // action scopes.
            var actionIds = deploymentProcess
                .AllActions
                .Select(a => a.Id)
                .ToHashSet();

            variableSet.RemoveScopeFieldsNotReferencing(Octopus.Variables.ScopeField.Action, actionIds);
        }
    }
    
    [GenerateIDeepCloneable]
    public partial class JsonColumn : IDeepCloneable<JsonColumn>
    {
        public List<DeploymentStep> Steps { get; set; } = new List<DeploymentStep>();
        public List<ProcessTemplateUsage> ProcessTemplateUsages { get; set; } = new List<ProcessTemplateUsage>();
        /// <summary>
        /// Slugs naming elements in the two lists above, in execution order.
        /// </summary>
        public List<string> ProcessOrder { get; set; } = new List<string>();

        public JsonColumn()
        {
        }

        protected JsonColumn(JsonColumn source)
        {
            // Null lists stay null; steps and usages are cloned element by element, while slugs
            // are plain strings copied into a new list.
            Steps = source.Steps?.Select(x => x.DeepClone()).ToList();
            ProcessTemplateUsages = source.ProcessTemplateUsages?.Select(x => x.DeepClone()).ToList();
            ProcessOrder = source.ProcessOrder?.ToList();
        }

        public virtual JsonColumn DeepClone()
        {
            // Virtual so the generated partial can extend cloning through the protected copy
            // constructor.
            return new JsonColumn(this);
        }
    }
}
