/*
 * Creates a deployment from a posted DeploymentResource and returns it with 201 Created and a
 * Location header. ExecuteRegistered validates the body and loads the release and project. It
 * checks DeploymentCreate for the requested environment, project and tenant, then validates the
 * schedule and license. It then calls CreateDeployment with a prompted-variable lookup over the
 * submitted form values. CreateDeployment runs its own transaction: it maps the resource, lets the
 * deployment factory build the deployment, stores a DeploymentQueued audit event, commits and
 * wakes the server task queue. ConfirmScheduleValidation is public and static and decides whether
 * the deployment runs now or at a later time.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Validation;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Time;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentCreateAction : CustomActionResponder<DeploymentCreateAction>
    {
        private static readonly OctopusJsonRegistration<DeploymentResource> resultRegistration = RegisterReturnedResponse<DeploymentResource>(HttpStatusCode.Created);
        private static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");
        private static readonly BadRequestRegistration scheduleInvalidRegistration = RegisterBadRequest("Deployment Schedule is invalid.");
        private static readonly BadRequestRegistration invalidLicenseRegistration = RegisterBadRequest("License is not compliant.");
        private static readonly BadRequestRegistration deploymentCreationFailedRegistration = RegisterBadRequest("Deployment creation failed.");
        private static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");

        private readonly IOctopusRelationalStore store;
        private readonly ILicenseChecker licenseChecker;
        private readonly IClock clock;
        private readonly IEventStore eventStore;
        private readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        private readonly ILifecycleService lifecycleService;
        private readonly IDeploymentSummaryService deploymentSummaryService;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly IDeploymentFactory deploymentFactory;
        private readonly ISpecificSpacePartition spacePartition;

        public DeploymentCreateAction(IOctopusRelationalStore store,
                                      ILicenseChecker licenseChecker,
                                      IClock clock,
                                      IEventStore eventStore,
                                      ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
                                      ILifecycleService lifecycleService,
                                      IDeploymentSummaryService deploymentSummaryService,
                                      IBlockingThreadCoordinator blockingThreadCoordinator,
                                      IDeploymentFactory deploymentFactory,
                                      ISpecificSpacePartition spacePartition)
        {
            this.store = store;
            this.licenseChecker = licenseChecker;
            this.clock = clock;
            this.eventStore = eventStore;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.deploymentFactory = deploymentFactory;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // A missing body returns before ModelValidationResult is inspected; an invalid model
            // returns the validation details.
            var resourceHolder = BindAndValidate<DeploymentResource>();
            if (resourceHolder.None())
                return noRequestBody.Response();

            var resource = resourceHolder.Value;
            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            // This outer transaction is only used for loads and the permission check and is never
            // committed; CreateDeployment opens and commits its own.
            using (var uow = store.BeginTransaction())
            {
                var releaseId = resource.ReleaseId;
                var release = uow.LoadRequired<Release>(releaseId);

                var project = uow.LoadRequired<Project>(release.ProjectId);
                
                // The environment and tenant come from the request, but the project comes from the
                // stored release, not from any project id in the body.
                OctopusPrincipal.LimitToSinglePartition(spacePartition).VerifyAuthorizedFor(Permission.DeploymentCreate, resource.EnvironmentId, project.Id, resource.TenantId);

                bool isScheduledDeployment;
                DateTimeOffset queueTime;
                string errorMessage;

                // On failure the error text from ConfirmScheduleValidation becomes the bad-request
                // message; on success queueTime is either the current time or the requested time.
                if (!ConfirmScheduleValidation(clock, resource, out isScheduledDeployment, out queueTime, out errorMessage))
                    return scheduleInvalidRegistration.Response(errorMessage);

                var license = licenseChecker.CheckCurrentLicense();
                // We only want keyActivties prevented, because we want to permit scheduled deployments to proceed
                // if a license expires between them being scheduled and taking place
                if (license.KeyActivitiesShouldBePrevented)
                {
                    return invalidLicenseRegistration.Response(license.GetComplianceSummaryMessage(withHyperlinks: true));
                }

                Deployment deployment;
                try
                {
                    // The current user is loaded from the caller's principal id and passed through
                    // to the factory.
                    var currentUser = uow.LoadRequired<User>(OctopusPrincipal.Id);

                    // The lambda looks up prompted variables by id in FormValues and ignores the
                    // name argument; a null FormValues or missing key yields null. Example:
                    // FormValues {v1: x} returns x for id v1 and null for v2.
                    deployment = CreateDeployment(resource, release, project, queueTime, isScheduledDeployment, currentUser, (id, name) =>
                    {
                        if (resource.FormValues != null && resource.FormValues.ContainsKey(id))
                        {
                            return resource.FormValues[id];
                        }
                        return null;
                    });
                }
                catch (DeploymentCreationFailedException ex)
                {
                    // Only DeploymentCreationFailedException becomes a bad request; other
                    // exceptions are not caught here.
                    return deploymentCreationFailedRegistration.Response(ex.Message);
                }
                
                var result = ResourceMapper.ConvertTo<DeploymentResource>(deployment, ResourceMapperMode.Write);

                // The Location header holds the full URL of the mapped resource's Self link.
                return resultRegistration
                    .ReturnOctopusJson(this, result)
                    .WithHeader("Location", Context.ToFullPath(result.Links["Self"]));
            }
        }

        /// <summary>
        /// This method does no permission, schedule or license checks; the caller must already have
        /// done them and supplies the resolved release, project, user and queue time.
        /// additionalVariables defaults to null and is passed unchanged to the factory.
        /// </summary>
        public Deployment CreateDeployment(DeploymentResource resource, Release release, Project project, DateTimeOffset queueTime, bool isScheduledDeployment, User user, Func<string, string, string> promptedVariableProvider, IDictionary<string,string> additionalVariables = null)
        {
            using (var transaction = store.BeginTransaction())
            {
                // The environment is loaded only to name it in the event text.
                var deployment = ResourceMapper.ApplyToNew<Deployment>(resource);
                var environment = transaction.Load<DeploymentEnvironment>(deployment.EnvironmentId);

                // The factory receives this transaction, so whatever it writes is committed
                // together with the audit event below.
                deploymentFactory.CreateDeployment(transaction, deployment, user, queueTime, resource.QueueTimeExpiry,
                    lifecycleProgressionEvaluator,
                    lifecycleService,
                    deploymentSummaryService,
                    additionalVariables,
                    promptedVariableProvider);

                // The text depends on the mode. An immediate run reads Deployed <project> release
                // <version> to <environment>. A scheduled one reads Scheduled to deploy ... and
                // ends with at <queue time> in the time-zone format.
                var eventBuilder = Event.Build(EventCategory.DeploymentQueued, deployment.SpaceId)
                    .Append(!isScheduledDeployment ? "Deployed " : "Scheduled to deploy ")
                    .AppendReference(project.Name, project.Id)
                    .Append(" release ")
                    .AppendReference(release.Version, release.Id)
                    .Append(" to ")
                    .AppendReference(environment.Name, deployment.EnvironmentId)
                    .Append(!isScheduledDeployment ? "" : " at " + queueTime.NormalFormatDateAndTimeWithTimeZone());

                // A tenanted deployment appends for <tenant> to the event.
                if (deployment.TenantId != null)
                {
                    var tenant = transaction.Load<Core.Model.Tenants.Tenant>(deployment.TenantId);

                    eventBuilder = eventBuilder.Append(" for ")
                        .AppendReference(tenant.Name, tenant.Id);
                }

                eventStore.Store(transaction.AsSystemRunner(), eventBuilder, deployment);

                transaction.Commit();

                // The task queue is pulsed only after the commit has succeeded.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");

                return deployment;
            }
        }

        /// <summary>
        /// The out values start as not scheduled, queue time now and no error, so a request without
        /// QueueTime queues immediately. A QueueTime must be at least one minute ahead. It must
        /// also have TimeSpan.Days of at most 30, which counts whole days: 30 days 23 hours passes
        /// and 31 days fails. QueueTimeExpiry is compared with the final queue time.
        /// </summary>
        public static bool ConfirmScheduleValidation(IClock clock, DeploymentResource resource, out bool isScheduledDeployment, out DateTimeOffset queueTime, out string errorMessage)
        {
            isScheduledDeployment = false;
            queueTime = clock.GetUtcTime();
            errorMessage = null;

            if (resource.QueueTime != null)
            {
                // Example: at 10:00, a QueueTime of 10:00:30 is 30 seconds ahead, under the
                // one-minute window, and is rejected; 10:05 is accepted.
                var queueWindowStart = new TimeSpan(0, 1, 0);
                var deferIntervalMs = resource.QueueTime.Value - clock.GetUtcTime();
                if (deferIntervalMs < queueWindowStart)
                {
                    errorMessage = "Octopus Deploy is capable of many things, but not time travel. Please schedule your deployment to begin in the future.";
                    return false;
                }

                if (deferIntervalMs.Days > 30)
                {
                    errorMessage = "Deployments cannot be scheduled more than 30 days in advance.";
                    return false;
                }

                queueTime = resource.QueueTime.Value;
                isScheduledDeployment = true;
            }

            // Because queueTime is the current time for immediate deployments, an expiry already
            // in the past fails here too.
            if (resource.QueueTimeExpiry != null && resource.QueueTimeExpiry < queueTime)
            {
                errorMessage = "The deployment will expire before it has a chance to execute.  Please select an expiry time that occurs after the deployment is scheduled to begin.";
                return false;
            }

            return true;
        }
    }
}
