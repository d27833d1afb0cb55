/*
 * Handles an update to a stored variable set: it loads the set by id and rejects the request if
 * the set is frozen, the body is missing or invalid, the client's version is stale, or the
 * client's environment scope list no longer matches what the user may see. Stored variables the
 * user cannot both edit and view are carried over unchanged. Submitted variables are rebuilt,
 * validated and permission-checked, and a blank sensitive value keeps its stored value. The result
 * is saved with an audit event in the one transaction and returned as a resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Nevermore;
using Octopus.Core.Exceptions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Actions
{
    public class VariableSetUpdateAction
        : CustomActionWithIdResponder<VariableSetUpdateAction>
    {
        /// <summary>
        /// Used only to read the full table cache and to build the VariableScopesProvider.
        /// </summary>
        readonly IOctopusRelationalStore store;
        /// <summary>
        /// Every load, the event write, the update and the commit go through this one transaction.
        /// </summary>
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly ILifecycleService lifecycleService;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly ISpacePartition spacePartition;
        /// <summary>
        /// Applied to each rebuilt submitted variable before any permission or prompt checks.
        /// </summary>
        readonly VariableValidator variableValidator = new VariableValidator();
        /// <summary>
        /// Used to deny edits in a scope and to test environment view rights when comparing scopes.
        /// </summary>
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public VariableSetUpdateAction(
            IOctopusRelationalStore store,
            IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            ILifecycleService lifecycleService,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            ISpacePartition spacePartition,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.lifecycleService = lifecycleService;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.spacePartition = spacePartition;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No permission is demanded up front; access is enforced per variable through the
        /// predicates from GetPermissionTest and the NotAllowed call.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        /// <summary>
        /// The success registration; each bad-request registration below pairs a fixed message with
        /// a response returned from ExecuteRegistered.
        /// </summary>
        static readonly OctopusJsonRegistration<VariableSetResource> variableSetRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterReturnedResponse<VariableSetResource>(Nancy.HttpStatusCode.OK);

        static readonly BadRequestRegistration cannotModifyRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest(
                "You cannot modify this variable set because the set is frozen. You'll need to create a new variable set instead.");

        static readonly InvalidModelRegistration invalidModelRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterInvalidModel("Model is invalid.");

        static readonly BadRequestRegistration valueChangedByOtherUserRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest(
                "Changes to these variables could not be saved, because another user has made changes to the variables between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");

        static readonly BadRequestRegistration scopedEnvironmentChangedRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest(
                "Changes to these variables could not be saved, because your available environment scopes changed while you were editing the variables. Please reload or open a new tab to make your changes.");

        static readonly BadRequestRegistration variableScopedToOwnerRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest(
                "Variable set only scoped to owner.");

        static readonly BadRequestRegistration varValidationFailedRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest(
                "Variable validation failed.");

        static readonly BadRequestRegistration canOnlyBeScopedToEnvironmentRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest("Prompted variables cannot be scoped to anything except an environment.");

        static readonly BadRequestRegistration idMustBeUniqueRegistration =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest("Variable ids must be unique.");

        static readonly BadRequestRegistration noRequestBody =
            Responder<CustomActionResponseDescriptor<VariableSetUpdateAction>>.RegisterBadRequest("No request body was supplied.");

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The stored set is loaded first, so the frozen and version checks compare against
            // persisted state.
            var currentSet = transaction.LoadRequired<VariableSet>(id);

            //cannot modify frozen sets
            if (currentSet.IsFrozen)
            {
                return cannotModifyRegistration.Response();
            }

            // Model binding errors are reported before the body is bound and validated.
            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            var variableSetResource = BindAndValidate<VariableSetResource>();
            // An absent body gives an empty result, answered with a bad request.
            if (variableSetResource.None()) return noRequestBody.Response();

            var setResource = variableSetResource.Value;

            // Optimistic concurrency: the client must send back the Version it loaded. For
            // example, a stored 7 against a submitted 6 means someone saved in between, so nothing
            // is written.
            if (currentSet.Version != setResource.Version)
            {
                return valueChangedByOtherUserRegistration.Response();
            }
            // Refuses the save when an environment the user can view, and which stored variables
            // use, is missing from the scope values the client sent.
            if (HasScopedEnvironmentPermissionChanges(currentSet, setResource.ScopeValues))
            {
                return scopedEnvironmentChangedRegistration.Response();
            }

            // Bumped in memory only; it reaches storage through the Update and Commit at the end,
            // so a client that loaded 7 leaves the set at 8.
            currentSet.Version++;

            //load the owner
            IHaveVariables owner = transaction.AsSystemRunner().Load<Project>(currentSet.OwnerId) as IHaveVariables
                                    ?? transaction.AsSystemRunner()
                                        .Load<LibraryVariableSet>(currentSet.OwnerId);

            // The owner is resolved with system-runner rights, trying Project first and then
            // LibraryVariableSet. Library variable sets accept only the scope fields in
            // AllowedScopesForLibraryVariables.
            if (owner is LibraryVariableSet && !OnlyAllowedScopesUsed(setResource, out var message))
            {
                return variableScopedToOwnerRegistration.Response(message);
            }

            var isProject = owner is Project;

            //a user can edit variables if they have edit permission on that set
            //          they have view permission on the set
            //          they can edit LibraryVariableSet variables

            Permission editPermission = isProject
                ? Permission.DeploymentProjectEdit
                : Permission.LibraryVariableSetEdit;
            Permission viewPermission = isProject
                ? Permission.DeploymentProjectView
                : Permission.LibraryVariableSetView;

            // Each predicate decides, for one variable declaration and its scope, whether the
            // principal holds the given permission for this owner.
            var principalCanEdit = GetPermissionTest(owner, editPermission);
            var principalCanView = GetPermissionTest(owner, viewPermission);

            // For projects this third test always passes. For library variable sets, a variable
            // also needs environment view permission on its scope to count as editable.
            var principalCanEditLibraryVariableSetVariables = isProject
                ? new Func<VariableDeclaration, bool>(v => true)
                : GetPermissionTest(owner, Permission.DeploymentEnvironmentView);

            // A stored variable counts as editable only when it passes all three tests. It is
            // keyed by Id for the sensitive-value lookup below.
            var oldVariablesAccessible = currentSet.Variables.Where(v =>
                    principalCanEdit(v) && principalCanView(v) && principalCanEditLibraryVariableSetVariables(v))
                .ToDictionary(v => v.Id);

            //add the hidden variables back in
            var variablesToProcess = currentSet.Variables.Where(v => !oldVariablesAccessible.ContainsKey(v.Id))
                .ToDictionary(v => v.Id);
            // Stored variables that fail any test are hidden from the user and are kept verbatim
            // in variablesToProcess; variablesToKeep collects the rebuilt submitted variables.
            var variablesToKeep = new List<VariableDeclaration>();

            foreach (var v in setResource.Variables)
            {
                // A submitted variable whose Id matches a hidden variable is skipped, so the
                // stored hidden copy wins and the user cannot overwrite what they cannot see. A
                // null, empty or whitespace Id is treated as new and gets a fresh GUID.
                if (v.Id == null || !variablesToProcess.ContainsKey(v.Id))
                {
                    // Value starts as null and is set through the builder once the sensitive rules
                    // are applied. The name is trimmed, and the scope is translated from canonical
                    // tag names to tag ids.
                    var variableDeclaration = new VariableDeclaration(
                        !string.IsNullOrWhiteSpace(v.Id) ? v.Id : Guid.NewGuid().ToString(),
                        v.Name?.Trim(),
                        null,
                        v.Type,
                        MapCanonicalTagNamesToTagId(v.Scope),
                        v.Prompt,
                        v.Description
                    );

                    // Validation returns at the first invalid variable. Nothing is committed, so
                    // variables rebuilt earlier are dropped.
                    var validateResult = variableValidator.Validate(variableDeclaration);
                    if (!validateResult.IsValid)
                    {
                        return varValidationFailedRegistration.Response(validateResult);
                    }
                    // The edit check runs against the submitted scope, so moving a variable into a
                    // scope the user cannot edit is caught here.
                    if (!principalCanEdit(variableDeclaration))
                    {
                        singlePartitionPrincipal.NotAllowed(editPermission,
                            "You don't have permission to edit variables in the specified scope.");
                    }

                    // A prompted variable (one with a non-blank label) may have values only under
                    // Environment. Another scope field whose value list is empty still passes.
                    if (!string.IsNullOrWhiteSpace(variableDeclaration.Prompt?.Label) &&
                        variableDeclaration.Scope.Any(k =>
                            k.Key != ScopeField.Environment && k.Value.Count > 0))
                    {
                        return canOnlyBeScopedToEnvironmentRegistration.Response(
                            $"Prompted variables cannot be scoped to anything except an environment. The variable '{variableDeclaration.Name}' has other scope fields selected.");
                    }

                    var variableBuilder = variableDeclaration.Builder();

                    //Keep the stored sensitive value when no new value was supplied.
                    if (v.IsSensitive || v.Type == VariableType.Sensitive)
                    {
                        // Example: an editable sensitive variable is submitted with its Id and an
                        // empty Value, so the stored secret is copied instead of being erased. An
                        // empty value with a new Id, or an Id outside oldVariablesAccessible, is
                        // stored as given. Both branches force Type to Sensitive when either
                        // IsSensitive is set or the type is Sensitive.
                        if (string.IsNullOrEmpty(v.Value) && v.Id != null && oldVariablesAccessible.TryGetValue(v.Id, out var accessibleVar))
                        {
                            variableBuilder.Value = accessibleVar.Value;
                            variableBuilder.Type = VariableType.Sensitive;
                        }
                        else
                        {
                            variableBuilder.Value = v.Value;
                            variableBuilder.Type = VariableType.Sensitive;
                        }
                    }
                    else
                    {
                        variableBuilder.Value = v.Value;
                    }

                    variablesToKeep.Add(variableBuilder.Build());
                }
            }

            // Duplicates are checked only among submitted variables; for example, two entries both
            // sent with Id abc produce an error naming abc. Hidden ids cannot collide here because
            // submitted copies of them were skipped.
            var duplicateVarIds = variablesToKeep
                .GroupBy(g => g.Id)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateVarIds.Count > 0)
            {
                return idMustBeUniqueRegistration.Response($"Variable ids must be unique. The following ids were used more than once: {string.Join(", ", duplicateVarIds)}");
            }

            // The list is rebuilt in place, with hidden variables first and then the submitted
            // ones. Any editable variable left out of the request is therefore deleted.
            currentSet.Variables.Clear();
            currentSet.Variables.AddRange(variablesToProcess.Values);
            currentSet.Variables.AddRange(variablesToKeep);

            // The audit event is written with system-runner rights in the same transaction; it
            // names the owner and also relates to the set.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(EventCategory.Global, spacePartition.GetSpaceId())
                    .Append($"Variables for ")
                    .AppendReference(owner.Name, owner.Id)
                    .Append(" were changed")
                    .AlsoRelatesTo(currentSet.Id)
                    .Build(), currentSet);

            // Every early return above happens before this Update and Commit.
            transaction.Update(currentSet);
            transaction.Commit();

            // The response maps the saved set, so the client receives the new Version and any
            // generated Ids.
            return variableSetRegistration.ReturnOctopusJson(this,
                ResourceMapper.ConvertTo<VariableSetResource>(currentSet, ResourceMapperMode.Response));
        }

        /// <summary>
        /// Checks every submitted variable, including ones later skipped as hidden, and reports
        /// only the first offender. An empty variable list passes.
        /// </summary>
        bool OnlyAllowedScopesUsed(VariableSetResource resource, out string message)
        {
            foreach (var variableResource in resource.Variables)
            {
                // Example: a variable whose scope keys include one field outside the allowed set
                // yields a one-element invalidScopes, and its name and that field appear in the
                // message.
                var invalidScopes = variableResource.Scope.Keys.Except(VariableScopesProvider.AllowedScopesForLibraryVariables).ToArray();
                if (invalidScopes.Any())
                {
                    message = $"Variable '{variableResource.Name}' is scoped to {string.Join<ScopeField>(",", invalidScopes)} which is invalid in this context.";
                    return false;
                }
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Lifecycles are loaded only for projects and are passed as null otherwise. The cached
        /// target, environment, channel, tenant and tag set tables are read with all permissions,
        /// so filtering comes only from the principal limited to this space partition. Each call
        /// builds a fresh check, two or three times per request.
        /// </summary>
        Func<VariableDeclaration, bool> GetPermissionTest(IHaveVariables owner, Permission permission)
        {
            var project = owner as Project;
            var allLifecycles = project != null
                ? lifecycleService
                    .GetAllLifecycles(transaction.AsUserWithAllPermissions(), project)
                    .ToList()
                : null;

            var (deploymentTargets, environments, channels, tenants, tags) = store.FullTableCache.ForReadingOnly.Get<DeploymentTarget, DeploymentEnvironment, Channel, Tenant, TagSet>(transaction.AsUserWithAllPermissions());

            return VariablePermissions.StartPermissionCheck(permission,
                owner,
                OctopusPrincipal.LimitToSinglePartition(spacePartition),
                deploymentTargets,
                environments,
                channels,
                tenants,
                tags,
                allLifecycles);
        }

        /// <summary>
        /// Checks that if we are changing values we are only allowed to change environment permissions
        /// </summary>
        bool HasScopedEnvironmentPermissionChanges(VariableSet set, VariableScopeValues providedScopes)
        {
            // Distinct environment ids that any stored variable is currently scoped to.
            var currentEnvironmentScopes = set.Variables.SelectMany(variable => variable.Scope.Where(scope => scope.Key == ScopeField.Environment).SelectMany(scope => scope.Value)).Distinct();
            // Environments available for this set, computed on the server, as opposed to
            // providedScopes sent by the client. Example: stored variables are scoped to
            // environments A and B, the user can view both, and the client lists only A; B is
            // missing, so true is returned and the save is refused.
            var providedEnvironmentScopes = new VariableScopesProvider(store, transaction.AsUserWithAllPermissions(), set, null).GetAvailableScopeValues().Environments;

            /* We only care about improper changes when the user has permission for the environment that the variable
            * is currently scoped to. If the user does not have permission for the environment that a variable is currently
            * scoped to then when the user "unchecks" that environment so the variable has no environment scoping,
            * the environment scope is removed due to lack of permission, so we don't reject that as unauthorized change. */
            return providedEnvironmentScopes
                .Where(e => singlePartitionPrincipal.IsAuthorizedFor(Permission.DeploymentEnvironmentView, e.Id) && currentEnvironmentScopes.Contains(e.Id)) // Filter to the environments the principal has permission for and that are currently scoped to
                .Any(e1 => !providedScopes.Environments.Exists(e2 => e1.Id.Equals(e2.Id))); // Check whether any of the previously scoped-to environments, for which the principal has permission, are missing from the environments they are attempting to scope the environment variables to.
        }
    }
}
