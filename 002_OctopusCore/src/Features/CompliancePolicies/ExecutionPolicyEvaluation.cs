/*
 * Turns a deployment, or a runbook run, into a set of plain objects that compliance policies can
 * be checked against. ForDeployment and ForRunbookRun each read the environment, tenant, project,
 * project group, space and process from the model and copy them into nested types gathered in a
 * PolicyInput. They pair that input with the given policy versions and a fresh PolicyData in an
 * evaluation object whose properties never change after construction. Each process action gets a
 * source worked out from its properties; for deployments, each package reference also gets a
 * version and a branch looked up through the release. Deployment input fills Release and leaves
 * Runbook null, and runbook input does the reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables.Special;
using ModelProject = Octopus.Core.Model.Projects.Project;
using ModelProjectGroup = Octopus.Core.Model.Projects.ProjectGroup;
using ModelRelease = Octopus.Core.Model.Projects.Release;
using ModelSpace = Octopus.Core.Model.Spaces.Space;
using ModelTenant = Octopus.Core.Model.Tenants.Tenant;

namespace Octopus.Core.Features.CompliancePolicies
{
    /// <summary>
    /// Holds the policy versions together with the data and input they are checked against; all
    /// three are read-only properties.
    /// </summary>
    public class ExecutionPolicyEvaluation : ICompliancePolicyEvaluation<ExecutionPolicyEvaluation.PolicyData, ExecutionPolicyEvaluation.PolicyInput>
    {
        /// <summary>
        /// Private, so instances come only from the two factory methods, which build the input
        /// consistently.
        /// </summary>
        ExecutionPolicyEvaluation(CompliancePolicyVersion[] policies, PolicyData data, PolicyInput input)
        {
            Policies = policies;
            Data = data;
            Input = input;
        }

        public CompliancePolicyVersion[] Policies { get; }
        public PolicyData Data { get; }
        public PolicyInput Input { get; }

        /// <summary>
        /// tenant may be null for an untenanted deployment, while environment, project,
        /// projectGroup, space, release and process are dereferenced and must not be null.
        /// </summary>
        public static ExecutionPolicyEvaluation ForDeployment(Deployment deployment, DeploymentProcess process, DeploymentEnvironmentBase environment, Tag[] environmentTags, ModelTenant tenant, Tag[] tenantTags, ModelProject project,
            Tag[] projectTags, ModelProjectGroup projectGroup, ModelSpace space, ModelRelease release, CompliancePolicyVersion[] policies)
        {
            var data = new PolicyData();
            // Flattens every resolved action of the process into one list, in the order
            // GetAllResolvedActions returns them. ToArray on the package sequence forces the lazy
            // CreateActionPackages iterator to run now, against this release.
            var steps = process
                .GetAllResolvedActions()
                .Select(a => new ProcessAction(a.Id.ToDeploymentActionId(), a.Slug, a.ActionType, a.Enabled, a.IsRequired, ActionSource.FromDeploymentAction(a), CreateActionPackages(a, release).ToArray()))
                .ToArray();

            // tenantTags is read only when tenant is not null, so it may be null for an untenanted
            // deployment.
            var t = tenant == null
                ? null
                : new Tenant(
                    tenant.Id.ToTenantId(),
                    tenant.Name,
                    tenant.Slug,
                    tenantTags.Select(t => t.CanonicalName).ToArray());
            var e = new Environment(
                environment.Id.ToDeploymentEnvironmentId(),
                environment.Name,
                environment.Slug,
                environmentTags.Select(t => t.CanonicalName).ToArray());
            var p = new Project(
                project.Id.ToProjectId(),
                project.Name,
                project.Slug,
                projectTags.Select(t => t.CanonicalName).ToArray());
            // Builds one group per resolved step, with the step's start trigger as text and the
            // ids of its actions as strings. This lets a policy see which actions start together
            // and which wait for earlier ones.
            var executionGroups = process
                .GetResolvedSteps()
                .Select(s => new ExecutionGroup(GetStartTrigger(s), s.Actions.Select(a => a.Id.ToString()).ToArray()))
                .ToArray();
            // The Runbook argument is null because this input describes a deployment.
            var input = new PolicyInput(
                e,
                t,
                p,
                new ProjectGroup(projectGroup.Id.ToProjectGroupId(), projectGroup.Name, projectGroup.Slug),
                new Space(space.Id.ToSpaceId(), space.Name, space.Slug),
                deployment
                    .SkipActions,
                steps,
                new Release(release.Id, release.Name, release.Version, release.GitRef),
                null,
                executionGroups);

            return new ExecutionPolicyEvaluation(policies, data, input);
        }

        /// <summary>
        /// Mirrors ForDeployment, but takes its version details from the runbook run and snapshot
        /// instead of a release.
        /// </summary>
        public static ExecutionPolicyEvaluation ForRunbookRun(RunbookRun runbookRun, RunbookProcess process, RunbookSnapshot snapshot, DeploymentEnvironmentBase environment, Tag[] environmentTags, ModelTenant tenant,
            Tag[] tenantTags, ModelProject project,
            Tag[] projectTags, ModelProjectGroup projectGroup, ModelSpace space, CompliancePolicyVersion[] policies)
        {
            var data = new PolicyData();
            // Packages is passed as null rather than an empty array, so policy code reading
            // runbook actions must allow for a missing package list.
            var steps = process
                .GetAllResolvedActions()
                .Select(a => new ProcessAction(a.Id.ToDeploymentActionId(), a.Slug, a.ActionType, a.Enabled, a.IsRequired, ActionSource.FromDeploymentAction(a), null))
                .ToArray();

            var t = tenant == null
                ? null
                : new Tenant(
                    tenant.Id.ToTenantId(),
                    tenant.Name,
                    tenant.Slug,
                    tenantTags.Select(t => t.CanonicalName).ToArray());
            var e = new Environment(
                environment.Id.ToDeploymentEnvironmentId(),
                environment.Name,
                environment.Slug,
                environmentTags.Select(t => t.CanonicalName).ToArray());
            var p = new Project(
                project.Id.ToProjectId(),
                project.Name,
                project.Slug,
                projectTags.Select(t => t.CanonicalName).ToArray());
            var executionGroups = process
                .GetResolvedSteps()
                .Select(s => new ExecutionGroup(GetStartTrigger(s), s.Actions.Select(a => a.Id.ToString()).ToArray()))
                .ToArray();

            // The Release argument is null. The runbook name falls back to the run's Name when
            // RunbookName is null, and the git reference is null when the run has no version
            // control reference.
            var input = new PolicyInput(
                e,
                t,
                p,
                new ProjectGroup(projectGroup.Id.ToProjectGroupId(), projectGroup.Name, projectGroup.Slug),
                new Space(space.Id.ToSpaceId(), space.Name, space.Slug),
                runbookRun.SkipActions,
                steps,
                null,
                new Runbook(runbookRun.RunbookId, runbookRun.RunbookName ?? runbookRun.Name, snapshot.Name, runbookRun.VersionControlReference?.GitRef),
                executionGroups);

            return new ExecutionPolicyEvaluation(policies, data, input);
        }

        /// <summary>
        /// Maps the two known start triggers to their enum member names. Any other value, including
        /// one added to the enum later, comes out as "Unknown" instead of throwing.
        /// </summary>
        static string GetStartTrigger(DeploymentStep step)
        {
            return step.StartTrigger switch
            {
                DeploymentStepStartTrigger.StartAfterPrevious => nameof(DeploymentStepStartTrigger.StartAfterPrevious),
                DeploymentStepStartTrigger.StartWithPrevious => nameof(DeploymentStepStartTrigger.StartWithPrevious),
                _ => "Unknown"
            };
        }


        /// <summary>
        /// Lazily yields one ActionPackage per package reference on the action, and yields nothing
        /// if the action has none.
        /// </summary>
        static IEnumerable<ActionPackage> CreateActionPackages(DeploymentAction action, ModelRelease release)
        {
            // This is basically how the original code to create a deployment finds the right version to use

            foreach (var packageRef in action.Packages)
            {
                // A release selection matches when its action name equals this action's name and
                // its reference name equals the package reference name. Two empty or null names
                // also count as equal. For example, an action "Deploy web" with an unnamed package
                // matches a selection {ActionName "Deploy web", PackageReferenceName "", Version
                // "1.2.0"}, which gives 1.2.0. The action-name comparison is ordinal and
                // case-sensitive.
                var selectedPackageVersion = release.SelectedPackages.FirstOrDefault(sp =>
                    sp.ActionName == action.Name && (sp.PackageReferenceName == packageRef.Name || (string.IsNullOrEmpty(packageRef.Name) && string.IsNullOrEmpty(sp.PackageReferenceName))));
                // Without a matching selection, the version stored on the package reference itself
                // is used, and it may be null.
                var resolvedVersion = selectedPackageVersion?.Version ?? packageRef.Version;
                // Build information must match both the package id and the resolved version,
                // ignoring case. For example, "MyApp" at "1.2.0" matches an entry for "myapp" at
                // "1.2.0" but not one at "1.2.1".
                var buildInfo = release.BuildInformation
                                       .FirstOrDefault(bi => string.Equals(bi.PackageId, packageRef.PackageId, StringComparison.OrdinalIgnoreCase) &&
                                                             string.Equals(bi.Version, resolvedVersion, StringComparison.OrdinalIgnoreCase));

                // The branch comes from the matched build information, and is null when nothing
                // matched.
                yield return new ActionPackage(packageRef.PackageId, packageRef.Name, resolvedVersion, buildInfo?.Branch);
            }
        }

        /// <summary>
        /// Records where an action came from. Type is "Process Template", "Step Template" or
        /// "Step"; SlugOrId identifies the template, or the action's own slug; Version is the
        /// template version or null.
        /// </summary>
        public record ActionSource(string Type, string SlugOrId, string Version)
        {
            public static ActionSource FromDeploymentAction(DeploymentAction action)
            {
                return new ActionSource(GetSourceType(action), GetSourceSlugOrId(action), GetSourceVersion(action));
            }

            /// <summary>
            /// A process-template slug takes precedence over a step-template id. A property that is
            /// present but empty or whitespace is treated as absent.
            /// </summary>
            static string GetSourceType(DeploymentAction deploymentAction)
            {
                // process templates are deprecated, but deployments run before project processes and runbooks had process libraries would have used these variables
                if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug, out var otSlug) && !string.IsNullOrWhiteSpace(otSlug.Value))
                    return "Process Template";
                // Checked only when no process-template slug is set, so an action carrying both
                // properties is reported as a process template.
                if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out var templateId) && !string.IsNullOrWhiteSpace(templateId.Value))
                    return "Step Template";
                return "Step";
            }

            /// <summary>
            /// Follows the same precedence as GetSourceType, so the version returned belongs to the
            /// same kind of template that Type reports.
            /// </summary>
            static string GetSourceVersion(DeploymentAction deploymentAction)
            {
                // process templates are deprecated, but deployments run before project processes and runbooks had process libraries would have used these variables
                if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion, out var otVersion) && !string.IsNullOrWhiteSpace(otVersion.Value))
                    return otVersion.Value;
                if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out var templateVersion) && !string.IsNullOrWhiteSpace(templateVersion.Value))
                    return templateVersion.Value;
                return null;
            }

            /// <summary>
            /// Here the order is reversed: the step-template id is checked before the
            /// process-template slug. An action with both properties therefore gets Type "Process
            /// Template" but SlugOrId set to the step-template id. Code that pairs these fields has
            /// to allow for this.
            /// </summary>
            static string GetSourceSlugOrId(DeploymentAction deploymentAction)
            {
                if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out var templateId) && !string.IsNullOrWhiteSpace(templateId.Value))
                    return templateId.Value;
                if (deploymentAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug, out var ptSlug) && !string.IsNullOrWhiteSpace(ptSlug.Value))
                    return ptSlug.Value;
                // With neither template property set, the action's own slug is returned, so a
                // plain step is identified by its slug.
                return deploymentAction.Slug;
            }
        }

        /// <summary>
        /// Carries no members, and each factory creates a new instance.
        /// </summary>
        public class PolicyData
        {
        }

        /// <summary>
        /// Read-only bundle handed to policy evaluation. Tenant is null for untenanted runs, and
        /// exactly one of Release and Runbook is set by the factories.
        /// </summary>
        public class PolicyInput
        {
            public PolicyInput(Environment environment,
                Tenant tenant,
                Project project,
                ProjectGroup projectGroup,
                Space space,
                ReferenceCollection skippedSteps,
                ProcessAction[] steps,
                Release release,
                Runbook runbook,
                ExecutionGroup[] execution)
            {
                Environment = environment;
                Tenant = tenant;
                Project = project;
                ProjectGroup = projectGroup;
                Space = space;
                SkippedSteps = skippedSteps;
                Steps = steps;
                Release = release;
                Runbook = runbook;
                Execution = execution;
            }

            public Environment Environment { get; }
            public Tenant Tenant { get; }
            public Project Project { get; }
            public ProjectGroup ProjectGroup { get; }
            public Space Space { get; }
            /// <summary>
            /// Taken directly from the deployment or runbook run's SkipActions, without filtering
            /// against Steps.
            /// </summary>
            public ReferenceCollection SkippedSteps { get; }
            public ProcessAction[] Steps { get; }
            public Release Release { get; }
            public Runbook Runbook { get; }
            public ExecutionGroup[] Execution { get; }
        }

        /// <summary>
        /// Tags hold canonical tag names rather than Tag objects, so policies compare by name only.
        /// </summary>
        public class Environment
        {
            public Environment(DeploymentEnvironmentId id, string name, string slug, TagCanonicalName[] tags)
            {
                Id = id;
                Name = name;
                Slug = slug;
                Tags = tags;
            }

            public DeploymentEnvironmentId Id { get; }
            public string Name { get; }
            public string Slug { get; }
            public TagCanonicalName[] Tags { get; }
        }

        public class ProjectGroup
        {
            public ProjectGroup(ProjectGroupId id, string name, string slug)
            {
                Id = id;
                Name = name;
                Slug = slug;
            }

            public ProjectGroupId Id { get; }
            public string Name { get; }
            public string Slug { get; }
        }

        /// <summary>
        /// Steps holds action ids as strings produced by ToString, not DeploymentActionId values,
        /// unlike ProcessAction.Id.
        /// </summary>
        public class ExecutionGroup
        {
            public ExecutionGroup(string startTrigger, string[] steps)
            {
                StartTrigger = startTrigger;
                Steps = steps;
            }

            public string StartTrigger { get; }
            public string[] Steps { get; }
        }

        public class Project
        {
            public Project(ProjectId id, string name, string slug, TagCanonicalName[] tags)
            {
                Id = id;
                Name = name;
                Slug = slug;
                Tags = tags;
            }

            public ProjectId Id { get; }
            public string Name { get; }
            public string Slug { get; }
            public TagCanonicalName[] Tags { get; }
        }

        /// <summary>
        /// Built only for deployments. GitRef comes from the release and is null for releases not
        /// created from version control.
        /// </summary>
        public class Release
        {
            public Release(ReleaseId id, string name, string version, string gitRef)
            {
                Id = id;
                Name = name;
                Version = version;
                GitRef = gitRef;
            }

            public ReleaseId Id { get; }
            public string Name { get; }
            public string Version { get; }
            public string GitRef { get; }
        }

        /// <summary>
        /// Id is a plain string rather than a typed id, and Snapshot holds the snapshot's name.
        /// </summary>
        public class Runbook
        {
            public Runbook(string id, string name, string snapshot, string gitRef)
            {
                Id = id;
                Name = name;
                Snapshot = snapshot;
                GitRef = gitRef;
            }

            public string Id { get; }
            public string Name { get; }
            public string Snapshot { get; }
            public string GitRef { get; }
        }

        public class Space
        {
            public Space(SpaceId id, string name, SpaceSlug slug)
            {
                Id = id;
                Name = name;
                Slug = slug;
            }

            public SpaceId Id { get; }
            public string Name { get; }
            public SpaceSlug Slug { get; }
        }

        public class Tenant
        {
            public Tenant(TenantId id, string name, string slug, TagCanonicalName[] tags)
            {
                Id = id;
                Name = name;
                Slug = slug;
                Tags = tags;
            }

            public TenantId Id { get; }
            public string Name { get; }
            public string Slug { get; }
            public TagCanonicalName[] Tags { get; }
        }

        /// <summary>
        /// Enabled and IsRequired are copied from the resolved action, so disabled actions still
        /// appear and policies must check Enabled themselves.
        /// </summary>
        public class ProcessAction
        {
            public ProcessAction(DeploymentActionId id, string slug, string actionType, bool enabled, bool isRequired, ActionSource source, ActionPackage[] packages)
            {
                Id = id;
                Slug = slug;
                ActionType = actionType;
                Enabled = enabled;
                IsRequired = isRequired;
                Source = source;
                Packages = packages;
            }

            public DeploymentActionId Id { get; }
            public string Slug { get; }
            public string ActionType { get; }
            public bool Enabled { get; }
            public bool IsRequired { get; }
            public ActionSource Source { get; }
            public ActionPackage[] Packages { get; }
        }

        /// <summary>
        /// Version is the resolved version from CreateActionPackages. GitRef holds the branch from
        /// the matched build information, or null.
        /// </summary>
        public class ActionPackage
        {
            public ActionPackage(string id, string name, string version, string gitRef)
            {
                Id = id;
                Name = name;
                Version = version;
                GitRef = gitRef;
            }

            public string Id { get; }
            public string Name { get; }
            public string Version { get; }
            public string GitRef { get; }
        }
    }
}
