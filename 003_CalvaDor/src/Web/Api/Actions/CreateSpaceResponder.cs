/*
 * Creates a new space and seeds it with the records a space starts with. After binding the body,
 * it runs these checks in order: a license check for one more space, at least one manager team or
 * user, model validation, document validators and id validation. Each failed check returns early.
 * The Space row is committed in its own transaction first. A second transaction then adds the
 * space managers team and its roles, default lifecycle, project group, built-in package and
 * release feeds, machine policy, worker pool and a creation event. Last, the auth cache is cleared
 * and the new space is returned with status Created and a Location header.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Validation;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions;
using CalvaDor.Extensibility.Results;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Api.Registration;
using System.Collections.Generic;
using System.Linq;
using Nancy.Extensions;
using Octopus.Shared.Util;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.BuiltInReleaseFeed;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using Octopus.Core.Authentication;

namespace CalvaDor.Web.Api.Actions
{
    public class CreateSpaceResponder : CustomActionResponder<CreateSpaceResponder>
    {
        /// <summary>
        /// Each registration pairs a response with its message or status, so the endpoint's
        /// possible results are declared once per type.
        /// </summary>
        private static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");
        private static readonly BadRequestRegistration badRequestRegistration = RegisterBadRequest("Model validation failed.");
        private static readonly BadRequestRegistration licenseLimit = RegisterBadRequest($"You cannot create another space. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your licence.");
        private static readonly OctopusJsonRegistration<SpaceResource> resultRegistration = RegisterReturnedResponse<SpaceResource>(Nancy.HttpStatusCode.Created);

        private readonly IOctopusRelationalStore store;
        private readonly ILicenseChecker licenseChecker;
        private readonly IEventStore eventStore;
        private readonly IAuthCache authCache;
        private readonly IEnumerable<IDocumentValidator> validators;

        public CreateSpaceResponder(IOctopusRelationalStore store,
                                    ILicenseChecker licenseChecker,
                                    IEventStore eventStore,
                                    IAuthCache authCache,
                                    IEnumerable<IDocumentValidator> validators)
        {
            this.store = store;
            this.licenseChecker = licenseChecker;
            this.eventStore = eventStore;
            this.authCache = authCache;
            this.validators = validators;
        }

        protected override Permission ActionLevelPermission
        {
            // Only callers holding SpaceCreate may use this action.
            get { return Permission.SpaceCreate; }
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var inputResource = this.BindAndValidate<SpaceResource>();
            if (inputResource.None()) return badRequestRegistration.Response("No request body was supplied.");

            // Asks for room for exactly one extra space, before any validation or writing happens.
            if (!licenseChecker.CanSafelyAddSpaces(1)) return licenseLimit.Response();

            var spaceResource = inputResource.Value;

            // Fails only when both the team list and the user list are null or empty. For example,
            // no teams plus one user passes.
            if (spaceResource.SpaceManagersTeams.IsNullOrEmpty() && spaceResource.SpaceManagersTeamMembers.IsNullOrEmpty())
            {
                return badRequestRegistration.Response("Please select either teams and/or users as managers of this space");
            }

            // The binder's model validation result is checked after the license and manager
            // checks, and its failure uses the separate invalid-model response.
            if (!ModelValidationResult.IsValid) return invalidModelRegistration.Response(ModelValidationResult);

            // The Space model is built from the resource. The validators check the model, while
            // HasValidIds checks the resource against the store with null as its second argument.
            var space = ResourceMapper.ApplyToNew<Space>(spaceResource);

            var result = this.ValidateModel(validators, space);
            if (!result.IsValid) return badRequestRegistration.Response(result);

            if (!SpaceResourceValidator.HasValidIds(spaceResource, null, store, out var validationMessage))
            {
                return badRequestRegistration.Response(validationMessage);
            }

            // The space is committed before seeding starts, so the seeding transaction works
            // against a stored space, and a later failure while seeding does not undo this insert.
            CreateNewSpace(space);

            SpaceResource responseResource;
            using (var spaceTransaction = store.BeginTransaction())
            {
                // Ignore permissions when we are creating a new space as the current user won't have the spacemanager roles yet
                // However we still apply queryexecutor for space as this is a space specific transaction
                var unrestrictedAccessToSpaceTransaction = spaceTransaction.AsUserWithAllPermissions().ForSpace(space);
                // The managers team takes the id from SpaceManagersTeamIdFor for this space, and
                // its members are the users named in the request.
                var spaceManagersTeam = new Team(space.Id, Team.SpaceManagerTeamName);
                spaceManagersTeam.MemberUserIds.AddRange(spaceResource.SpaceManagersTeamMembers);
                unrestrictedAccessToSpaceTransaction.Insert(spaceManagersTeam, overrideId: Team.SpaceManagersTeamIdFor(space.Id));

                // The new team gets the space-manager role first, and then every team named in the
                // request gets the same role scoped to this space.
                MakeTeamSpaceManager(unrestrictedAccessToSpaceTransaction, space, spaceManagersTeam.Id);

                spaceResource.SpaceManagersTeams.ForEach(ownerTeamId => MakeTeamSpaceManager(unrestrictedAccessToSpaceTransaction, space, ownerTeamId));

                var lifecycle = new Lifecycle(space.Id) { Name = "Default Lifecycle" };
                unrestrictedAccessToSpaceTransaction.Insert(lifecycle);

                var projectGroup = new ProjectGroup(space.Id, "Default Project Group");
                unrestrictedAccessToSpaceTransaction.Insert(projectGroup);

                // A built-in package feed and a built-in release feed are configured for the new
                // space id and inserted like the other defaults.
                var packageRepositoryFeed = BuiltInPackageRepository.FeedConfiguration(space.Id);
                unrestrictedAccessToSpaceTransaction.Insert(packageRepositoryFeed);

                var releaseFeed = BuiltInReleaseRepository.FeedConfiguration(space.Id);
                unrestrictedAccessToSpaceTransaction.Insert(releaseFeed);

                // The default machine policy runs an embedded script for endpoint health checks
                // and an empty inline script for SSH endpoints. It expects machines to be online
                // and never deletes them, with a zero elapsed time. Its update settings are fixed
                // as written: update on deployment and never update.
                var machinePolicy = new MachinePolicy(space.Id)
                {
                    Name = "Default Machine Policy",
                    IsDefault = true,
                    Description =
                        "This policy is automatically applied to machines that are created when no policy is specified.  Any other machine policies will inherit this policy's custom health check scripts unless they specify their own.",
                    MachineHealthCheckPolicy = new MachineHealthCheckPolicy
                    {
                        TentacleEndpointHealthCheckPolicy = new MachineScriptPolicy
                        {
                            RunType = MachineScriptPolicyRunType.Inline,
                            ScriptBody = ResourceReader.Read<CreateSpaceResponder>(".Scripts.HealthCheckScript.ps1")
                        },
                        SshEndpointHealthCheckPolicy = new MachineScriptPolicy
                        {
                            RunType = MachineScriptPolicyRunType.Inline,
                            ScriptBody = ""
                        }
                    },
                    MachineConnectivityPolicy = new MachineConnectivityPolicy
                    {
                        MachineConnectivityBehavior = MachineConnectivityBehavior.ExpectedToBeOnline
                    },
                    MachineCleanupPolicy = new MachineCleanupPolicy
                    {
                        DeleteMachinesBehavior = DeleteMachinesBehavior.DoNotDelete,
                        DeleteMachinesElapsedTimeSpan = System.TimeSpan.Zero
                    },
                    MachineUpdatePolicy = new MachineUpdatePolicy
                    {
                        CalamariUpdateBehavior = CalamariUpdateBehavior.UpdateOnDeployment,
                        TentacleUpdateBehavior = TentacleUpdateBehavior.NeverUpdate,
                        TentacleUpdateAccountId = null
                    }
                };
                unrestrictedAccessToSpaceTransaction.Insert(machinePolicy);

                // Marked as default so the new space has a worker pool from the start.
                var workerPool = new WorkerPool(space.Id, "Default Worker Pool")
                {
                    IsDefault = true,
                    Description = "Default pool of workers"
                };
                unrestrictedAccessToSpaceTransaction.Insert(workerPool);

                // The event is built with a null space id and written through the system context,
                // yet it still uses the seeding transaction, so it commits with the seeded
                // records.
                eventStore.Store(
                    spaceTransaction.ForSystemContext().AsSystemRunner(),
                    Event.Build(EventCategory.Created, null)
                        .Append(space.GetType().DisplayName()).Append(" ").AppendReference(space.Name, space.Id).Append(" was created"));

                spaceTransaction.Commit();
            }

            // Runs after the commit so cached permissions are refreshed to include the newly
            // inserted manager roles.
            authCache.InvalidateAll();
            responseResource = ResourceMapper.ConvertTo<SpaceResource>(space, mode: ResourceMapperMode.Documentation);
            // The Location header is the resource's Self link expanded to a full path against the
            // current request.
            return resultRegistration.ReturnOctopusJson(this, responseResource).WithHeader("Location", this.Context.ToFullPath((string)responseResource.Links["Self"]));
        }

        /// <summary>
        /// Uses its own short transaction, committed immediately and kept apart from the seeding
        /// transaction.
        /// </summary>
        void CreateNewSpace(Space space)
        {
            // Persist in a different transaction than the rest.
            using (var transaction = store.BeginTransaction())
            {
                transaction.Insert(space);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Inserts one ScopedUserRole giving the team the fixed "userroles-spacemanager" role
        /// within this space only.
        /// </summary>
        void MakeTeamSpaceManager(IOctopusQueryExecutor queryExecutor, Space space, string teamId)
        {
            var scopedUserRole = new ScopedUserRole
            {
                TeamId = teamId,
                SpaceId = space.Id,
                UserRoleId = "userroles-spacemanager"
            };
            queryExecutor.Insert(scopedUserRole);
        }
    }
}
