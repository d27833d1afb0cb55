/*
 * Gates deployment and runbook-run server tasks on the active compliance policies before they
 * start. Check first asks AppliesTo whether evaluation is needed. It then loads the active policy
 * versions and builds a deployment- or runbook-specific precondition holding the project,
 * environment, tenant, tags and process, and passes that precondition's evaluation to the policy
 * engine. The engine's result is recorded as an evaluated target, with audit events, task log
 * entries and analytics events, and only a denied result fails the task. When loading or
 * evaluation throws, a skipped target is recorded and the task runs. Any recorded target for a
 * task makes later checks for it return RunNow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.CompliancePolicies;

public partial class ExecutionCompliancePolicyTaskPrecondition(
    ICompliancePolicyEngine policyEngine,
    IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentsStore,
    IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessesStore,
    IReadOnlyDocumentStore<Space, string> spacesStore,
    IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsStore,
    IReadOnlyDocumentStore<Tenant, string> tenantsStore,
    TagsLoader tagsLoader,
    IReadOnlyDocumentStore<Release, ReleaseId> releasesStore,
    IReadOnlyDocumentStore<Project, string> projectsStore,
    IReadOnlyDocumentStore<ProjectGroup, string> projectGroupsStore,
    IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
    IReadOnlyDocumentStore<RunbookRun, string> runbookRunsStore,
    IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessesStore,
    IReadOnlyDocumentStore<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId> activePoliciesStore,
    IReadOnlyDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsStore,
    IDocumentStore<EvaluatedCompliancePolicyTarget, long> evaluatedPolicyTargetsStore,
    IPlatformHubConnectionConfigurationStore platformHubConfigurationDocumentStore,
    CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
    IUnitOfWorkExecutor unitOfWorkExecutor,
    ITaskLogFactory taskLogFactory,
    IClock clock,
    ILogger logger,
    IAmplitudeAnalyticsService analyticsService) : ITaskPrecondition
{
    // Every result this class returns carries this name, so the task system can tell which
    // precondition produced it.
    const string Name = "Execution Compliance Policy Precondition";
    public string PreconditionName => Name;

    // True only for a deployment or runbook run when the licence allows compliance policies, a
    // Platform Hub URL is configured and no evaluated target exists yet for this task. An
    // exception is logged and treated as "does not apply", so a failing check here never blocks
    // the task.
    public async Task<bool> AppliesTo(ServerTask task, CancellationToken cancellationToken)
    {
        // Other task kinds leave before any store or licence access.
        if (!task.IsDeployment() && !task.IsRunbookRun()) return false;

        try
        {
            if (!compliancePoliciesLicenseChecker.CanUse()) return false;

            var platformHubConfiguration = await platformHubConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
            // A null, empty or whitespace URL counts as not configured, and the task runs
            // unchecked.
            if (string.IsNullOrWhiteSpace(platformHubConfiguration.Url)) return false;

            // EvaluatedTarget and LogAndContinue record results under this same reference, so a
            // matching row means this task was already evaluated or skipped.
            var reference = CompliancePolicyTargetReference.Execution(task);

            // The permission bypass gives the stated reason. Any existing row makes the result
            // false, so re-checking the same task does not re-evaluate it.
            return !await evaluatedPolicyTargetsStore
                .AsUserWithAllPermissions("Compliance Policy consumers don't require PlatformHubView")
                .Query()
                .Where(e => e.Target == reference)
                .AnyAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Returning false here leads Check to return RunNow.
            logger.Error(ex, "Unable to verify compliance policy application for {ServerTask}", task.Id);
            return false;
        }
    }

    // Flow: AppliesTo, then load the active policies, then evaluate them. Every path returns
    // RunNow except a denied engine result, which returns Fail.
    public async Task<TaskPreconditionCheckResult> Check(
        ServerTask task,
        CancellationToken cancellationToken)
    {
        // Not applying covers a missing licence, no Platform Hub URL, an existing evaluation and a
        // failed check, and all of these let the task run.
        if (!await AppliesTo(task, cancellationToken))
        {
            return TaskPreconditionCheckResult.RunNow(Name);
        }

        var policies = await LoadActivePolicies(cancellationToken);

        // A load failure records a skipped target before running. No active policies means running
        // with nothing recorded. The discard arm catches any other subtype the same way.
        return policies switch
        {
            UnableToLoadCompliancePolicies unable => await LogAndContinue(task, unable.Exception, cancellationToken),
            LoadedCompliancePolicies loaded => await TryEvaluatePolicies(task, loaded, cancellationToken),
            EmptyCompliancePolicies => TaskPreconditionCheckResult.RunNow(Name),
            _ => TaskPreconditionCheckResult.RunNow(Name)
        };
    }

    // Loads the policy version each active record points at. A failure is handed back as a value,
    // so Check can record a skipped evaluation and let the task run.
    async Task<CompliancePolicies> LoadActivePolicies(CancellationToken cancellationToken)
    {
        try
        {
            var versionIds = await activePoliciesStore
                .AsUserWithAllPermissions("Compliance Policy consumers don't require PlatformHubView")
                .Query()
                .Select(a => a.VersionId)
                .ToListAsync(cancellationToken);

            // With no active records the version store is not queried; Create with an empty list
            // returns the shared Empty instance.
            if (versionIds.Count == 0)
            {
                return CompliancePolicies.Create([]);
            }

            // Whatever versions this returns go to Create, and a result with no items still maps
            // to Empty.
            var versions = await policyVersionsStore
                .AsUserWithAllPermissions("Compliance Policy consumers don't require PlatformHubView")
                .TryGetManyAsync(versionIds, cancellationToken);

            return CompliancePolicies.Create(versions);
        }
        catch (Exception ex)
        {
            // The exception becomes a value instead of propagating, so Check's switch can route it
            // to LogAndContinue.
            return CompliancePolicies.UnableToLoad(ex);
        }
    }

    // Wraps every step of evaluation, including document loads, the engine call and recording in
    // LogEvaluationResult. Any exception becomes a skipped record and a RunNow result.
    async Task<TaskPreconditionCheckResult> TryEvaluatePolicies(
        ServerTask task,
        LoadedCompliancePolicies policies,
        CancellationToken cancellationToken)
    {
        try
        {
            return await EvaluatePolicies(task, policies, cancellationToken);
        }
        catch (Exception ex)
        {
            return await LogAndContinue(task, ex, cancellationToken);
        }
    }

    async Task<TaskPreconditionCheckResult> EvaluatePolicies(
        ServerTask task,
        LoadedCompliancePolicies policies,
        CancellationToken cancellationToken)
    {
        // A null precondition means the environment is not a StaticDeploymentEnvironment, or the
        // task is of neither kind. Nothing is recorded then, so a later Check for the task reaches
        // this path again.
        if (await LoadPrecondition(task, policies, cancellationToken) is not { } precondition)
        {
            return TaskPreconditionCheckResult.RunNow(Name);
        }

        var evaluation = precondition.Evaluation();

        var result = await policyEngine.Evaluate(evaluation, cancellationToken);

        // Execute takes two callbacks. The first ignores its input, and the second records the
        // evaluation through LogEvaluationResult before the verdict is mapped below.
        await result.Execute(
            (_, _) => Task.CompletedTask,
            (r, ct) => LogEvaluationResult(precondition, r, ct),
            cancellationToken);

        // Only a denied result fails the task. A warned result still runs, and the violation
        // message reaches the user only through the Fail result.
        return result.Match(
            notEvaluated: _ => TaskPreconditionCheckResult.RunNow(Name),
            allowed: _ => TaskPreconditionCheckResult.RunNow(Name),
            warned: _ => TaskPreconditionCheckResult.RunNow(Name),
            denied: r => TaskPreconditionCheckResult.Fail(r.ViolationMessageOrDefault(), Name));
    }

    // The timestamp is taken once, before any loading, and becomes the time stored on the
    // evaluated target. The deployment and runbook branches load the same kinds of documents,
    // except that deployments add the release and runbook runs add the snapshot.
    async Task<ExecutionPrecondition?> LoadPrecondition(ServerTask task, LoadedCompliancePolicies policies, CancellationToken cancellationToken)
    {
        var timestamp = clock.GetLocalTime();

        if (task.IsDeployment())
        {
            var deployment = await deploymentsStore.GetAsync(task.GetDeploymentId(), cancellationToken);
            // The environment is loaded before the rest, so an environment that is not static ends
            // the load without further store reads.
            var environment = await LoadEnvironment(deployment.EnvironmentId, cancellationToken);

            if (environment == null) return null;

            var processId = new DeploymentProcessDatabaseId(deployment.DeploymentProcessId);

            var space = await spacesStore.GetAsync(deployment.SpaceId.Value, cancellationToken);
            var project = await projectsStore.GetAsync(deployment.ProjectId.Value, cancellationToken);
            // This read depends on the project read above, so the order of these reads matters.
            var projectGroup = await projectGroupsStore.GetAsync(project.ProjectGroupId, cancellationToken);
            var release = await releasesStore.GetAsync(deployment.ReleaseId, cancellationToken);
            var process = await deploymentProcessesStore.GetAsync(processId, cancellationToken);
            // An untenanted deployment has a null tenant id, which yields a null tenant and an
            // empty tenant tag array.
            var tenant = await LoadTenant(deployment.TenantId, cancellationToken);
            var (projectTags, environmentTags, tenantTags) = LoadTags(project, environment, tenant);

            return new DeploymentPrecondition(
                task,
                policies,
                timestamp,
                deployment,
                process,
                release,
                project,
                projectTags,
                projectGroup,
                tenant,
                tenantTags,
                environment,
                environmentTags,
                space);
        }

        if (task.IsRunbookRun())
        {
            var runbookRun = await runbookRunsStore.GetAsync(task.GetRunbookRunId(), cancellationToken);
            var environment = await LoadEnvironment(runbookRun.EnvironmentId, cancellationToken);

            if (environment == null) return null;

            // The run's frozen process id is used, not the project's current process, so the
            // process evaluated is the one captured for this run.
            var processId = new RunbookProcessDatabaseId(runbookRun.FrozenRunbookProcessId);

            var space = await spacesStore.GetAsync(runbookRun.SpaceId.Value, cancellationToken);
            var project = await projectsStore.GetAsync(runbookRun.ProjectId.Value, cancellationToken);
            var projectGroup = await projectGroupsStore.GetAsync(project.ProjectGroupId, cancellationToken);
            var process = await runbookProcessesStore.GetAsync(processId, cancellationToken);
            var snapshot = await runbookSnapshotStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
            var tenant = await LoadTenant(runbookRun.TenantId, cancellationToken);
            var (projectTags, environmentTags, tenantTags) = LoadTags(project, environment, tenant);

            return new RunbookRunPrecondition(
                task,
                policies,
                timestamp,
                runbookRun,
                process,
                snapshot,
                project,
                projectTags,
                projectGroup,
                tenant,
                tenantTags,
                environment,
                environmentTags,
                space);
        }

        // Reached only for a task of neither kind, which AppliesTo has already filtered out in
        // Check.
        return null;
    }

    // A null tenant id means no tenant at all. Otherwise the result is whatever GetOrNullAsync
    // gives, which may be null.
    async Task<Tenant?> LoadTenant(TenantId tenantId, CancellationToken cancellationToken)
    {
        if (tenantId is null) return null;

        return await tenantsStore.GetOrNullAsync(tenantId.Value, cancellationToken);
    }

    (Tag[] ProjectTags, Tag[] EnvironmentTags, Tag[] TenantTags) LoadTags(
        Project project,
        StaticDeploymentEnvironment environment,
        Tenant? tenant)
    {
        // All tags referenced by these documents are loaded in one call and keyed by canonical id.
        // The tenant overload is used only when a tenant exists.
        var allTags = tenant is null
            ? tagsLoader.Load(project, environment)
            : tagsLoader.Load(project, environment, tenant);

        // Ids are converted to canonical form to match the keys of allTags, and ids with no loaded
        // tag are dropped instead of throwing. For example, project tag ids A and B with only A
        // loaded yield [A].
        var projectTags = project.GetTagIds()
            .Select(id => id.ToTagCanonicalId())
            .Where(allTags.ContainsKey)
            .Select(id => allTags[id])
            .ToArray();

        var environmentTags = environment.GetTagIds()
            .Select(id => id.ToTagCanonicalId())
            .Where(allTags.ContainsKey)
            .Select(id => allTags[id])
            .ToArray();

        // With no tenant this is an empty array rather than null, so evaluation and the
        // precondition always receive an array.
        var tenantTags = tenant is null
            ? Array.Empty<Tag>()
            : tenant.GetTagIds()
                .Select(id => id.ToTagCanonicalId())
                .Where(allTags.ContainsKey)
                .Select(id => allTags[id])
                .ToArray();

        return (projectTags, environmentTags, tenantTags);
    }

    // The `as` cast yields null for any environment that is not a StaticDeploymentEnvironment, and
    // LoadPrecondition then skips evaluation.
    async Task<StaticDeploymentEnvironment?> LoadEnvironment(DeploymentEnvironmentId environmentId, CancellationToken cancellationToken)
    {
        return await environmentsStore.GetAsync(environmentId.Value, cancellationToken) as StaticDeploymentEnvironment;
    }

    // Runs in this order: store the evaluated target, which makes AppliesTo false for this task
    // from then on, then write audit events, then the task log, then analytics. Only analytics
    // failures are caught here, and the others propagate to TryEvaluatePolicies.
    async Task LogEvaluationResult(
        ExecutionPrecondition precondition,
        EvaluatedCompliancePolicyResult result,
        CancellationToken cancellationToken)
    {
        var evaluatedTarget = precondition.EvaluatedTarget(result);

        await evaluatedPolicyTargetsStore.Add(evaluatedTarget, cancellationToken);

        // AuditEvents is a lazy iterator, so the audit text is built as each event is stored, each
        // in its own unit of work.
        foreach (var auditEvent in precondition.AuditEvents(result))
        {
            await unitOfWorkExecutor.Execute<IEventStore>(async (store, token) => { await store.StoreAsync(auditEvent, token); }, cancellationToken);
        }

        // Materialised once so the entries are not enumerated twice, once for the length check and
        // once for writing.
        var logEntries = result.PrepareServiceTaskLogs().ToArray();

        if (logEntries.Length != 0)
        {
            // An empty entry list leaves the task log untouched.
            WriteToServerTaskLog(precondition, logEntries, evaluatedTarget.AllowedToProceed);
        }

        try
        {
            // Analytics run last and inside their own try, so a failure only logs an error and
            // does not change the task's result.
            var analyticEvents = precondition.PrepareAnalyticEvents(result, clock);

            if (analyticEvents.Count != 0)
            {
                await analyticsService.PostBackendEvents(analyticEvents, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Unable to send compliance policy analytic events for {ServerTask}", evaluatedTarget.Target.Id);
        }
    }

    // Writes through a task log created for the task's correlation id, so each entry is written in
    // order with its category, template and arguments.
    void WriteToServerTaskLog(
        ExecutionPrecondition precondition,
        EvaluatedPolicyServerTaskLogEntry[] logEntries,
        bool allowed)
    {
        var correlationId = precondition.CorrelationId();

        var taskLog = taskLogFactory.Create(correlationId);

        foreach (var entry in logEntries)
        {
            taskLog.WriteFormat(entry.Category, entry.Template, entry.Arguments);
        }

        // Finish is called only when the target was allowed to proceed. For a blocked target the
        // log is left without that call here.
        if (allowed)
        {
            taskLogFactory.Finish(taskLog);
        }
    }

    // Records a Skipped target under the task's reference with the current time, which makes
    // AppliesTo false for later checks. The task still runs, so a failure never blocks execution.
    async Task<TaskPreconditionCheckResult> LogAndContinue(ServerTask task, Exception exception, CancellationToken cancellationToken)
    {
        var evaluatedTarget = EvaluatedCompliancePolicyTarget.Skipped(
            CompliancePolicyTargetReference.Execution(task),
            clock.GetLocalTime());

        await evaluatedPolicyTargetsStore.Add(evaluatedTarget, cancellationToken);

        logger.Error(exception, "Unable to evaluate compliance policies against {Task}", task.Id);

        return TaskPreconditionCheckResult.RunNow(Name);
    }

    // Shorthand for a run-now result that carries this precondition's name.
    static TaskPreconditionCheckResult RunNow() => TaskPreconditionCheckResult.RunNow(Name);

    // Shorthand for a failed result that carries the given message and this precondition's name.
    static TaskPreconditionCheckResult Fail(string message) => TaskPreconditionCheckResult.Fail(message, Name);

    // Holds the task, loaded policies and evaluation timestamp that both execution kinds share.
    // Subclasses supply the engine input, the audit wording and the analytics events, while the
    // evaluated target and correlation id are built here.
    abstract class ExecutionPrecondition(
        ServerTask serverTask,
        LoadedCompliancePolicies policies,
        DateTimeOffset timestamp)
    {
        /// <summary>
        /// Subclasses pass Policies.Loaded to the engine input in Evaluation.
        /// </summary>
        protected readonly LoadedCompliancePolicies Policies = policies;

        public abstract ExecutionPolicyEvaluation Evaluation();

        public abstract IEnumerable<EventBuilder> AuditEvents(EvaluatedCompliancePolicyResult result);

        public abstract IReadOnlyCollection<SystemBehaviouralAnalyticsEvent> PrepareAnalyticEvents(EvaluatedCompliancePolicyResult result, IClock clock);

        /// <summary>
        /// Uses the same target reference that AppliesTo queries, stamped with the time captured in
        /// LoadPrecondition, not the time of recording.
        /// </summary>
        public EvaluatedCompliancePolicyTarget EvaluatedTarget(EvaluatedCompliancePolicyResult result) =>
            EvaluatedCompliancePolicyTarget.Create(
                CompliancePolicyTargetReference.Execution(serverTask),
                result,
                timestamp);

        /// <summary>
        /// Maps each of the four verdicts to the label sent in analytics, for example Denied to
        /// "Non-compliant".
        /// </summary>
        protected static string GetAnalyticVerdict(CompliancePolicyVerdict verdict)
            => verdict.Match(
                allowed: () => "Compliant",
                denied: () => "Non-compliant",
                outOfScope: () => "Out of scope",
                invalid: () => "Invalid");

        /// <summary>
        /// WriteToServerTaskLog uses this to create a task log for the same task.
        /// </summary>
        public CalvaDor.MessageContracts.Diagnostics.CorrelationId CorrelationId() => serverTask.GetCorrelationId();
    }

    // One event per evaluated policy. The consequence is always sent as "Block", and the project
    // id, policy slug and execution id go through the anonymising setter.
    public class SinglePolicyEvaluationEvent : SystemBehaviouralAnalyticsEvent
    {
        public SinglePolicyEvaluationEvent(DateTimeOffset time, string verdict, string projectId, DeploymentId? deploymentId, string? runbookIdentifier, string policySlug) : base("Policy Evaluated", time)
        {
            SetEventProperty("Compliance Status", verdict);
            SetEventProperty("Policy Consequence", "Block");
            SetAnonymizedEventProperty("Project Id", projectId);
            SetEventProperty("Resource Type", "Policy");
            SetAnonymizedEventProperty("Policy Slug", policySlug);

            // A deployment id takes precedence. With neither id, no Execution Type property is
            // set.
            if (deploymentId is not null)
            {
                SetEventProperty("Execution Type", "Deployment");
                SetAnonymizedEventProperty("Deployment Id", deploymentId.Value);
            }
            else if (runbookIdentifier is not null)
            {
                SetEventProperty("Execution Type", "Runbook Run");
                SetAnonymizedEventProperty("Runbook Id", runbookIdentifier);
            }
        }
    }

    // One summary event per evaluation, carrying per-verdict counts and every policy slug, with
    // the same execution-type rule as the single-policy event.
    public class PoliciesEvaluationEvent : SystemBehaviouralAnalyticsEvent
    {
        public PoliciesEvaluationEvent(DateTimeOffset time, string projectId, DeploymentId? deploymentId, string? runbookIdentifier, int compliantCount, int nonCompliantCount, int nonCompliantBlockedCount, int nonCompliantWarnedCount, int outOfScopeCount, int invalidCount, string[] policySlugs) : base("Policies Evaluated", time)
        {
            SetEventProperty("Policy Consequence", "Block");
            SetAnonymizedEventProperty("Project Id", projectId);
            SetEventProperty("Resource Type", "Policy");
            SetAnonymizedEventProperty("Policy Slugs", policySlugs);
            SetEventProperty("Compliant Policy Count", compliantCount);
            SetEventProperty("Noncompliant Policy Count", nonCompliantCount);
            SetEventProperty("Blocking Policy Count", nonCompliantBlockedCount);
            SetEventProperty("Warning Policy Count", nonCompliantWarnedCount);
            SetEventProperty("Out Of Scope Policy Count", outOfScopeCount);
            SetEventProperty("Invalid Policy Count", invalidCount);

            if (deploymentId is not null)
            {
                SetEventProperty("Execution Type", "Deployment");
                SetAnonymizedEventProperty("Deployment Id", deploymentId.Value);
            }
            else if (runbookIdentifier is not null)
            {
                SetEventProperty("Execution Type", "Runbook Run");
                SetAnonymizedEventProperty("Runbook Id", runbookIdentifier);
            }
        }
    }

    // Deployment form of the precondition, which also carries the release for the engine input and
    // the audit text.
    class DeploymentPrecondition(
        ServerTask task,
        LoadedCompliancePolicies policies,
        DateTimeOffset timestamp,
        Deployment deployment,
        DeploymentProcess process,
        Release release,
        Project project,
        Tag[] projectTags,
        ProjectGroup projectGroup,
        Tenant? tenant,
        Tag[] tenantTags,
        StaticDeploymentEnvironment environment,
        Tag[] environmentTags,
        Space space)
        : ExecutionPrecondition(task, policies, timestamp)
    {
        public override ExecutionPolicyEvaluation Evaluation()
            => ExecutionPolicyEvaluation.ForDeployment(
                deployment,
                process,
                environment,
                environmentTags,
                tenant,
                tenantTags,
                project,
                projectTags,
                projectGroup,
                space,
                release,
                Policies.Loaded);

        /// <summary>
        /// Yields one audit event per audit entry of every rule, for example "&lt;project&gt;
        /// release &lt;version&gt; to &lt;environment&gt; for &lt;tenant&gt; does not comply with
        /// policy 'X'". The tenant clause appears only for tenanted deployments.
        /// </summary>
        public override IEnumerable<EventBuilder> AuditEvents(EvaluatedCompliancePolicyResult result)
        {
            foreach (var policyResult in result.Rules)
            {
                foreach (var entry in policyResult.AuditEntries())
                {
                    var verb = entry.Allowed ? "is compliant with" : "does not comply with";
                    var audit = Event.Build(entry.Category, deployment.SpaceId)
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" to ")
                        .AppendReference(environment.Name, deployment.EnvironmentId);

                    if (tenant is not null)
                    {
                        audit = audit.Append(" for ").AppendReference(tenant.Name, tenant.Id);
                    }

                    yield return audit.Append($" {verb} policy '{entry.Name}'").WithDetails(entry.Details);
                }
            }
        }

        /// <summary>
        /// Returns one event per rule with IsEvaluated, plus one summary event last. The counts and
        /// slugs cover all rules, evaluated or not. For example, rules Allowed, Denied/Block,
        /// Denied/Warn and OutOfScope give the counts 1, 2, 1, 1, 1 and 0.
        /// </summary>
        public override IReadOnlyCollection<SystemBehaviouralAnalyticsEvent> PrepareAnalyticEvents(EvaluatedCompliancePolicyResult result, IClock clock)
        {
            var analyticsEvents = new List<SystemBehaviouralAnalyticsEvent>();
            // Analytics use the clock's time now, not the precondition's timestamp.
            var now = clock.GetLocalTime();

            foreach (var r in result.Rules.Where(r => r.IsEvaluated))
            {
                var verdict = GetAnalyticVerdict(r.Verdict);

                analyticsEvents.Add(new SinglePolicyEvaluationEvent(now, verdict, project.Id, deployment.Id, null, r.Policy.PolicySlug));
            }

            var compliantCount = result.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.Allowed);
            var nonCompliantCount = result.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.Denied);
            // The blocked and warned counts split only denied rules, so any other violation action
            // counts as non-compliant but as neither blocked nor warned.
            var nonCompliantBlockedCount = result.Rules.Where(r => r.Verdict == CompliancePolicyVerdict.Denied).Count(r => r.ViolationAction == CompliancePolicyViolationAction.Block);
            var nonCompliantWarnedCount = result.Rules.Where(r => r.Verdict == CompliancePolicyVerdict.Denied).Count(r => r.ViolationAction == CompliancePolicyViolationAction.Warn);
            var outOfScopeCount = result.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.OutOfScope);
            var invalidCount = result.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.Invalid);
            var policySlugs = result.Rules.Select(r => r.Policy.PolicySlug).ToArray();

            var summaryEvent = new PoliciesEvaluationEvent(now, project.Id, deployment.Id, null, compliantCount, nonCompliantCount, nonCompliantBlockedCount, nonCompliantWarnedCount, outOfScopeCount, invalidCount, policySlugs);
            analyticsEvents.Add(summaryEvent);

            return analyticsEvents;
        }
    }

    // Runbook-run form of the precondition, which carries the run's snapshot where a deployment
    // carries a release.
    class RunbookRunPrecondition(
        ServerTask task,
        LoadedCompliancePolicies policies,
        DateTimeOffset timestamp,
        RunbookRun runbookRun,
        RunbookProcess process,
        RunbookSnapshot runbookSnapshot,
        Project project,
        Tag[] projectTags,
        ProjectGroup projectGroup,
        Tenant? tenant,
        Tag[] tenantTags,
        StaticDeploymentEnvironment environment,
        Tag[] environmentTags,
        Space space)
        : ExecutionPrecondition(task, policies, timestamp)
    {
        public override ExecutionPolicyEvaluation Evaluation()
            => ExecutionPolicyEvaluation.ForRunbookRun(
                runbookRun,
                process,
                runbookSnapshot,
                environment,
                environmentTags,
                tenant,
                tenantTags,
                project,
                projectTags,
                projectGroup,
                space,
                Policies.Loaded);

        public override IEnumerable<EventBuilder> AuditEvents(EvaluatedCompliancePolicyResult result)
        {
            foreach (var policyResult in result.Rules)
            {
                foreach (var entry in policyResult.AuditEntries())
                {
                    var verb = entry.Allowed ? "is compliant with" : "does not comply with";
                    // The runbook name falls back to the runbook id when it is null. Unlike the
                    // deployment text, this has no release part and references the snapshot
                    // instead.
                    var audit = Event.Build(entry.Category, runbookRun.SpaceId)
                        .Append(runbookRun.RunbookName ?? runbookRun.RunbookId)
                        .Append(" runbook run (")
                        .AppendReference(runbookSnapshot.Name, runbookSnapshot.Id)
                        .Append(") in ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" to ")
                        .AppendReference(environment.Name, environment.Id);

                    if (tenant is not null)
                    {
                        audit = audit.Append(" for ").AppendReference(tenant.Name, tenant.Id);
                    }

                    yield return audit.Append($" {verb} policy '{entry.Name}'").WithDetails(entry.Details);
                }
            }
        }

        /// <summary>
        /// Same counting as the deployment form, but events carry the runbook id and a null
        /// deployment id, so Execution Type becomes "Runbook Run".
        /// </summary>
        public override IReadOnlyCollection<SystemBehaviouralAnalyticsEvent> PrepareAnalyticEvents(EvaluatedCompliancePolicyResult evaluatedTarget, IClock clock)
        {
            var analyticsEvents = new List<SystemBehaviouralAnalyticsEvent>();
            var now = clock.GetLocalTime();

            foreach (var r in evaluatedTarget.Rules.Where(r => r.IsEvaluated))
            {
                var verdict = GetAnalyticVerdict(r.Verdict);

                analyticsEvents.Add(new SinglePolicyEvaluationEvent(now, verdict, project.Id, null, runbookRun.RunbookId, r.Policy.PolicySlug));
            }

            var compliantCount = evaluatedTarget.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.Allowed);
            var nonCompliantCount = evaluatedTarget.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.Denied);
            var nonCompliantBlockedCount = evaluatedTarget.Rules.Where(r => r.Verdict == CompliancePolicyVerdict.Denied).Count(r => r.ViolationAction == CompliancePolicyViolationAction.Block);
            var nonCompliantWarnedCount = evaluatedTarget.Rules.Where(r => r.Verdict == CompliancePolicyVerdict.Denied).Count(r => r.ViolationAction == CompliancePolicyViolationAction.Warn);
            var outOfScopeCount = evaluatedTarget.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.OutOfScope);
            var invalidCount = evaluatedTarget.Rules.Count(r => r.Verdict == CompliancePolicyVerdict.Invalid);
            var policySlugs = evaluatedTarget.Rules.Select(r => r.Policy.PolicySlug).ToArray();

            var summaryEvent = new PoliciesEvaluationEvent(now, project.Id, null, runbookRun.RunbookId, compliantCount, nonCompliantCount, nonCompliantBlockedCount, nonCompliantWarnedCount, outOfScopeCount, invalidCount, policySlugs);
            analyticsEvents.Add(summaryEvent);

            return analyticsEvents;
        }
    }

    // Outcome of loading policies as one of three subtypes, which Check's switch matches: loaded,
    // empty, or failed with an exception.
    abstract class CompliancePolicies
    {
        public static UnableToLoadCompliancePolicies UnableToLoad(Exception exception) => new(exception);

        public static CompliancePolicies Create(IReadOnlyList<CompliancePolicyVersion> loaded)
        {
            // Empty input returns the single shared Empty instance. Otherwise the versions are
            // copied into an array, so LoadedCompliancePolicies never holds zero versions.
            return loaded.Count == 0 ? Empty : new LoadedCompliancePolicies(loaded.ToArray());
        }

        /// <summary>
        /// Static field initialisation runs before Create can be called, so Empty is set even
        /// though it is declared after Create.
        /// </summary>
        static readonly EmptyCompliancePolicies Empty = new();
    }

    // Holds at least one policy version whenever it is built through Create.
    class LoadedCompliancePolicies(CompliancePolicyVersion[] loaded) : CompliancePolicies
    {
        public CompliancePolicyVersion[] Loaded { get; } = loaded;
    }

    // Returned for an empty version list, which leads Check to run the task with nothing recorded.
    class EmptyCompliancePolicies : CompliancePolicies
    {
    }

    // Carries the load failure to LogAndContinue, which records a skipped target and logs it.
    class UnableToLoadCompliancePolicies(Exception exception) : CompliancePolicies
    {
        public Exception Exception { get; } = exception;
    }
}
