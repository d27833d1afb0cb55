/*
 * Turns names typed by a user into ids for machines, deployment freezes and tenants, then builds a
 * deployment command and sends it through the mediator. The machine helpers produce the id
 * collections that CreateDeploymentTask takes. CreateDeploymentTask first fetches a preview for
 * the release and environment, optionally for one tenant. It uses that preview to map skipped step
 * names to action ids, fill prompted form values from the supplied variables and choose a default
 * for guided failure. It then hands the finished command to CreateDeployment, which sends it as
 * is, or wrapped in a freeze override when freeze names are given. GetTenants picks the target
 * tenants by wildcard, by name or by tag, checking each against the release template's tenant
 * promotions; the mediator and logger are shared with subclasses, and the clock is used only for
 * the scheduling message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;
using TenantName = CalvaDor.MessageContracts.Features.Tenants.TenantName;

namespace Octopus.Core.Features.Deployments.Create
{
    /// <summary>
    /// Subclasses reach the mediator and logger through the protected properties; each id lookup is
    /// a separate mediator request, and nothing is cached between calls.
    /// </summary>
    internal abstract class DeploymentFactoryBase
    {
        /// <summary>
        /// Read only by LogScheduledDeployment, to measure how far ahead a scheduled run is.
        /// </summary>
        private readonly IClock clock;

        protected DeploymentFactoryBase(IMediator mediator, ILogger log, IClock clock)
        {
            this.clock = clock;
            Mediator = mediator;
            Log = log;
        }

        protected IMediator Mediator { get; }

        protected ILogger Log { get; }

        /// <summary>
        /// Returns an empty collection for null or empty input. Otherwise every name must match a
        /// machine, ignoring case, or the method logs an error and throws, so a deployment is never
        /// sent to only part of the requested set. For example, ["web01","Db01"] against machines
        /// web01 and db01 gives both ids, while adding "cache" would throw with "...could not be
        /// found: cache".
        /// </summary>
        protected async Task<ReferenceCollection> GetSpecificMachines(ReferenceCollection specificMachineNames, CancellationToken cancellationToken)
        {
            var specificMachineIds = new ReferenceCollection();
            // Comparing to true makes a null collection behave the same as an empty one.
            if (specificMachineNames?.Any() == true)
            {
                var specificMachinesResponse = await Mediator.Request(new GetMachinesByNamesRequest(specificMachineNames.ToArray()), cancellationToken);

                // Except also removes duplicates, so a name repeated in the input is listed only
                // once in the error.
                var missingMachines = specificMachineNames.Except(specificMachinesResponse.Machines.Select(m => m.Name), StringComparer.OrdinalIgnoreCase).ToList();

                if (missingMachines.Any())
                {
                    Log.Error("The following specific machines could not be found: {Machines}", missingMachines);
                    throw new InvalidOperationException("The following specific machines could not be found: " + string.Join(",", missingMachines));
                }

                specificMachineIds.AddRange(specificMachinesResponse.Machines.Select(m => m.Id));
            }

            return specificMachineIds;
        }

        /// <summary>
        /// Same lookup as GetSpecificMachines, except that unknown names do not stop the
        /// deployment: they are logged at verbose level and left out, so fewer ids than names can
        /// come back.
        /// </summary>
        protected async Task<ReferenceCollection> GetExcludedMachines(ReferenceCollection excludedMachineNames, CancellationToken cancellationToken)
        {
            var excludedMachineIds = new ReferenceCollection();
            if (excludedMachineNames?.Any() == true)
            {
                var excludedMachinesResponse = await Mediator.Request(new GetMachinesByNamesRequest(excludedMachineNames.ToArray()), cancellationToken);

                var missingMachines = excludedMachineNames.Except(excludedMachinesResponse.Machines.Select(m => m.Name), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (missingMachines.Any())
                {
                    Log.Verbose("The following excluded machines could not be found: {Machines}", missingMachines);
                }

                excludedMachineIds.AddRange(excludedMachinesResponse.Machines.Select(m => m.Id));
            }

            return excludedMachineIds;
        }

        /// <summary>
        /// Expects a non-null collection, because Any is called on it directly; CreateDeployment
        /// calls it only after checking that the names are non-empty. Unknown freeze names are
        /// logged at verbose level and dropped rather than thrown.
        /// </summary>
        protected async Task<ReferenceCollection<DeploymentFreezeId>> GetDeploymentFreezes(
            ReferenceCollection deploymentFreezeNames,
            CancellationToken cancellationToken)
        {
            var deploymentFreezeIds = new ReferenceCollection<DeploymentFreezeId>();

            if (deploymentFreezeNames.Any())
            {
                var deploymentFreezesResponse = await Mediator.Request(
                    new GetDeploymentFreezesByNamesRequest(deploymentFreezeNames.ToArray()), cancellationToken);

                var missingDeploymentFreezes = deploymentFreezeNames
                    .Except(deploymentFreezesResponse.DeploymentFreezes.Select(m => m.Name), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (missingDeploymentFreezes.Any())
                {
                    Log.Verbose("The following deployment freezes could not be found: {Machines}", missingDeploymentFreezes);
                }

                deploymentFreezeIds.AddRange(deploymentFreezesResponse.DeploymentFreezes.Select(m => m.Id));
            }

            return deploymentFreezeIds;
        }

        /// <summary>
        /// A null tenant means an untenanted deployment. The preview must come first, because the
        /// skipped actions, the form values and the guided-failure default are all read from it.
        /// </summary>
        protected async Task<DeploymentResource> CreateDeploymentTask(
            ProjectResource project, ReleaseId releaseId, DeploymentPromotionTarget promotionTarget,
            ReferenceCollection? specificMachineIds, ReferenceCollection? excludedMachineIds,
            Dictionary<string, string> variables, bool forcePackageDownload, string? releaseVersion,
            ReferenceCollection? skipStepNames, bool? useGuidedFailure, bool? forcePackageRedeployment, PriorityModeValue priority,
            DateTimeOffset? runAt, DateTimeOffset? noRunAfter,
            ReferenceCollection freezeNames, string freezeOverrideReason, CancellationToken cancellationToken, TenantResource? tenant = null)
        {
            // Passing the tenant id scopes the preview to that tenant, so its steps and form match
            // what the tenant will actually run.
            var previewResponse = await Mediator.Request(new GetPreviewRequest(releaseId, promotionTarget.Id)
                                                         {
                                                             TenantId = tenant?.Id.ToTenantId(),
                                                         },
                                                         cancellationToken);
            var preview = previewResponse.Resource;

            var skipActionIds = new ReferenceCollection();
            if (skipStepNames?.Any() == true)
            {
                foreach (var step in skipStepNames)
                {
                    // Matching ignores case using the current culture. SingleOrDefault throws if
                    // two actions share a name that differs only by case.
                    var stepPreview = preview.StepsToExecute.SingleOrDefault(s => string.Equals(s.ActionName, step, StringComparison.CurrentCultureIgnoreCase));
                    if (stepPreview == null)
                    {
                        // An unknown step name is logged and ignored rather than failing the whole
                        // deployment.
                        Log.Warning("No step/action named '{Step:l}' could be found when deploying to environment '{Environment:l}', so the step cannot be skipped.", step,
                                    promotionTarget.Name);
                        continue;
                    }

                    Log.Verbose("Skipping step: {Step:l}", stepPreview.ActionName);

                    // The API request expects ActionId, not step/action name
                    skipActionIds.Add(stepPreview.ActionId);
                }
            }

            //overwrite default values from variables
            if (preview.Form?.Elements != null && preview.Form.Values != null)
            {
                // Only elements whose control is a VariableValue are filled. This expects a
                // non-null variables dictionary.
                foreach (var element in preview.Form.Elements)
                {
                    if (element.Control is VariableValue vv)
                    {
                        // The label is tried first and the name second. For example, variables
                        // {"Release Notes":"x"} fill an element labelled "Release Notes" even when
                        // its name is "Notes".
                        var valueProvided = variables.GetValueOrDefault(vv.Label) ??
                                            variables.GetValueOrDefault(vv.Name);

                        // A blank or whitespace-only value counts as missing, and that is fatal
                        // only for required prompts.
                        if (string.IsNullOrWhiteSpace(valueProvided) && element.IsValueRequired)
                        {
                            throw new ArgumentException("Please provide a variable for the prompted value " + vv.Label);
                        }

                        // Values are keyed by the element name, whichever key supplied them. For
                        // an optional prompt with no supplied value, null is written, replacing
                        // whatever default the preview held.
                        preview.Form.Values[element.Name] = valueProvided;
                    }
                }
            }

            // Steps with no applicable machines only produce a warning; the deployment is still
            // created.
            foreach (var previewStep in preview.StepsToExecute.Where(previewStep => previewStep.HasNoApplicableMachines))
            {
                Log.Warning("Warning: there are no applicable machines roles used by step {Step:l}", previewStep.ActionName);
            }

            // The nullable options are resolved here. Guided failure falls back to the preview's
            // default, package redeployment falls back to false, and a preview without a form
            // supplies the Values of a new empty Form.
            var deploymentCommand = new CreateDeploymentCommand
                                    {
                                        TenantId = tenant?.Id.ToTenantId(),
                                        EnvironmentId = promotionTarget.Id,
                                        SkipActions = skipActionIds,
                                        ReleaseId = releaseId,
                                        ForcePackageDownload = forcePackageDownload,
                                        UseGuidedFailure = useGuidedFailure ?? preview.UseGuidedFailureModeByDefault,
                                        SpecificMachineIds = specificMachineIds,
                                        ExcludedMachineIds = excludedMachineIds,
                                        ForcePackageRedeployment = forcePackageRedeployment ?? false,
                                        Priority = priority,
                                        FormValues = (preview.Form ?? new Form()).Values,
                                        QueueTime = runAt,
                                        QueueTimeExpiry = noRunAfter,
                                    };

            // Freeze handling is left to CreateDeployment, so this method never needs to know
            // whether an override was required.
            var deployment = await CreateDeployment(project, freezeNames, freezeOverrideReason, deploymentCommand, cancellationToken);

            // The tenant fragment carries its own trailing space, so the message reads "to:
            // Production for Tenant A (Guided Failure: Enabled)" or "to: Production (Guided
            // Failure: ...)". The guided-failure flag is read from the returned deployment, not
            // from the command.
            Log.Information("Deploying {0} {1} to: {2} {3}(Guided Failure: {4})",
                            project.Name, releaseVersion, promotionTarget.Name,
                            tenant == null ? string.Empty : "for " + tenant.Name + " ",
                            deployment.UseGuidedFailure ? "Enabled" : "Not Enabled");

            return deployment;
        }

        /// <summary>
        /// With no freeze names, the command is sent directly. Otherwise it is wrapped in a freeze
        /// override, which requires a reason and the resolved freeze ids.
        /// </summary>
        private async Task<DeploymentResource> CreateDeployment(ProjectResource project, ReferenceCollection freezeNames, string freezeOverrideReason,
            CreateDeploymentCommand deploymentCommand, CancellationToken cancellationToken)
        {
            if (!freezeNames.Any())
            {
                //no deployment freezes are defined
                return (await Mediator.Do(deploymentCommand, cancellationToken)).Deployment;
            }

            // The reason is checked before any freeze lookup, so a missing reason fails without
            // sending a request.
            if (string.IsNullOrEmpty(freezeOverrideReason))
            {
                throw new ArgumentException("Deployment Freeze Override Reason must not be empty or whitespace.");
            }

            var deploymentFreezeIds = await GetDeploymentFreezes(freezeNames, cancellationToken);

            // The override carries the whole deployment command together with the project's space
            // id, so the mediator creates the deployment as part of the override.
            var createFreezeOverrideCommand = new CreateDeploymentFreezeOverrideCommand(
                project.SpaceId,
                deploymentCommand,
                deploymentFreezeIds,
                freezeOverrideReason);
            
            return (await Mediator.Do(createFreezeOverrideCommand, cancellationToken)).Deployment;
        }

        /// <summary>
        /// Gives an empty list when neither names nor tags are given, which the caller can treat as
        /// an untenanted deployment. There are three modes: the wildcard, explicit names, and tags,
        /// where tags add to any named tenants.
        /// </summary>
        public async Task<List<TenantResource>> GetTenants(ProjectResource project, string environmentName,
            DeploymentTemplateResource releaseTemplate,
            string releaseVersion,
            TenantName[] tenantNames,
            TagCanonicalIdOrName[] tenantTags,
            CancellationToken cancellationToken)
        {
            if ((tenantNames == null || !tenantNames.Any())
               && (tenantTags == null || !tenantTags.Any()))
                return new List<TenantResource>();

            var deployableTenants = new List<TenantResource>();

            // A "*" anywhere in the names selects wildcard mode. The other names, and all tags,
            // are then ignored; for example, ["*","Tenant A"] behaves exactly like ["*"].
            var deployToAllTenants = tenantNames != null && tenantNames.Any(x => x.Value == "*");

            //if the deployable tenants is all (*) then we just deploy to all tenants that can be deployed to for the environment
            if (deployToAllTenants)
            {
                // A tenant qualifies when its promotion entry lists the target environment,
                // matched by name and ignoring case.
                var tenantIds = releaseTemplate.TenantPromotions
                                               .Where(tp => tp.PromoteTo.Any(promo => promo.Name.Equals(environmentName, StringComparison.OrdinalIgnoreCase)))
                                               .Select(tp => tp.Id.ToTenantId())
                                               .ToArray();

                var deployableTenantsResponse = await Mediator.Request(new GetTenantsByIdsRequest(tenantIds), cancellationToken);

                deployableTenants.AddRange(deployableTenantsResponse.Resources);

                Log.Information("Found {NumberOfTenants} Tenants who can deploy {Project:l} {Version:l} to {Environment:l}",
                                deployableTenants.Count, project.Name, releaseVersion, environmentName);
            }
            else if (tenantNames != null && tenantNames.Any())
            {
                // Named tenants must pass two checks in turn, and each check throws with every
                // failing name, quoted and joined by " or ".
                var deployableTenantsResponse = await Mediator.Request(new GetTenantsByNamesRequest(tenantNames), cancellationToken);

                deployableTenants.AddRange(deployableTenantsResponse.Resources);

                // The first check rejects tenants whose project environments do not include this
                // project.
                var tenantNamesInAppropriateProject = deployableTenants
                                                      .Where(dt => !dt.ProjectEnvironments.ContainsKey(project.Id.ToProjectId()))
                                                      .Select(dt => "'" + dt.Name + "'").ToList();
                if (tenantNamesInAppropriateProject.Any())
                {
                    throw new InvalidOperationException(
                        $"Release '{releaseVersion}' of project '{project.Name}' cannot be deployed for tenant{(tenantNamesInAppropriateProject.Count == 1 ? "" : "s")} {string.Join(" or ", tenantNamesInAppropriateProject)}. This may be because either a) {(tenantNamesInAppropriateProject.Count == 1 ? "it is" : "they are")} not connected to this project, or b) you do not have permission to deploy {(tenantNamesInAppropriateProject.Count == 1 ? "it" : "them")} to this project.");
                }

                // TenantName deployments need to check that the tenant's lifecycles allow them
                var disallowedTenants = deployableTenants.Where(dt =>
                {
                    // The second check rejects a tenant that has no promotion entry, or whose
                    // entry does not list the environment.
                    var tp = releaseTemplate.TenantPromotions.FirstOrDefault(tp => tp.Id == dt.Id);
                    return (tp == null || !tp.PromoteTo.Any(tdt => tdt.Name.Equals(environmentName, StringComparison.OrdinalIgnoreCase)));
                }).Select(dt => "'" + dt.Name + "'").ToList();

                if (disallowedTenants.Any())
                {
                    throw new InvalidOperationException(
                        $"Release '{releaseVersion}' of project '{project.Name}' cannot be deployed for tenant{(disallowedTenants.Count == 1 ? "" : "s")} {string.Join(" or ", disallowedTenants)} to environment '{environmentName}'. This may be because a) the tenant{(disallowedTenants.Count == 1 ? "" : "s")} {(disallowedTenants.Count == 1 ? "is" : "are")} not connected to this environment, b) the environment does not exist or is misspelled, c) The lifecycle has not reached this phase, possibly due to previous deployment failure,  d) you don't have permission to deploy to this environment, e) the environment is not in the list of environments defined by the lifecycle, or f) {(disallowedTenants.Count == 1 ? "it is" : "they are")} unable to deploy to this channel.");
                }
            }

            //include other deployment targets if we matched using tags
            if (!deployToAllTenants && tenantTags != null && tenantTags.Any())
            {
                // Tag matches go through the same promotion test, but failures are dropped
                // silently instead of thrown. Tenants already chosen by name are skipped, compared
                // by id.
                var tenantsMatchingTags = (await Mediator.Request(new GetTenantsByTagsRequestV1(tenantTags.ToArray()), cancellationToken)).Resources
                    .Where(dt =>
                    {
                        var tp = releaseTemplate.TenantPromotions.FirstOrDefault(tp => tp.Id == dt.Id);
                        return tp != null && tp.PromoteTo.Any(tdt => tdt.Name.Equals(environmentName, StringComparison.OrdinalIgnoreCase));
                    })
                    //don't include any tenants we have already included as part of the tenant names
                    .Where(tenant => deployableTenants.All(deployable => deployable.Id != tenant.Id));

                deployableTenants.AddRange(tenantsMatchingTags);
            }

            // Runs after all modes, so a wildcard that matched no promotions also ends here.
            if (!deployableTenants.Any())
            {
                throw new InvalidOperationException(
                    $"No tenants are available to be deployed for release '{releaseVersion}' of project '{project.Name}' to environment '{environmentName}'.  This may be because a) No tenants matched the tags provided b) The tenants that do match are not connected to this project or environment, c) The tenants that do match are not yet able to release to this lifecycle phase, or d) you do not have the appropriate deployment permissions.");
            }

            // Disabled tenants are removed only after the emptiness check, so the returned list
            // can still be empty.
            return deployableTenants.Where(t => !t.IsDisabled).ToList();
        }

        /// <summary>
        /// Does nothing without a run time. Otherwise it logs the gap between runAt and the clock's
        /// current UTC time; for example, a runAt 90 minutes ahead logs a 90-minute duration, and a
        /// past runAt gives a negative span.
        /// </summary>
        protected void LogScheduledDeployment(DateTimeOffset? runAt)
        {
            if (!runAt.HasValue)
            {
                return;
            }

            var utcNow = clock.GetUtcTime();

            Log.Information("Deployment will be scheduled to start in: {Duration:l}", (runAt.Value - utcNow).FriendlyDuration());
        }
    }
}
