/*
 * Applies a SCIM PATCH to a team exposed as a SCIM group. Under a per-group lock it runs the
 * change inside a unit of work: it loads the team, applies each path-based operation to its
 * display name or members in order, and saves it. Concurrency conflicts involving only teams are
 * retried. A missing-user domain error becomes a SCIM invalidValue error, and other failures are
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nito.AsyncEx;
using Octopus.Core.Features.Scim.Metrics;
using Octopus.Core.Features.Scim._2._0.Filtering;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Features.Teams;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace Octopus.Core.Features.Scim._2._0;

internal class ModifyGroupCommandHandler(IUnitOfWorkExecutor unitOfWorkExecutor,
                                         IScimProviderConfiguration scimProviderConfiguration,
                                         IdExistenceChecker existenceChecker,
                                         ScimConcurrencyHandler scimConcurrencyHandler,
                                         IScimApiMetricCollector apiMetricCollector,
                                         ILogger logger)
    : ScimHandleCommand<ModifyGroupCommand, ModifyGroupResponse>(scimProviderConfiguration)
{
    private const string AttributeMembers = "members";
    private const string AttributeDisplayName = "displayName";

    private readonly IScimApiMetricCollector apiMetricCollector = apiMetricCollector;
    private readonly IdExistenceChecker existenceChecker = existenceChecker;
    private readonly ILogger logger = logger;
    private readonly ScimConcurrencyHandler scimConcurrencyHandler = scimConcurrencyHandler;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor = unitOfWorkExecutor;

    public override async Task<ModifyGroupResponse> HandleCore(ModifyGroupCommand request,
                                                               CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementModifyRequestCount();

        // The lock is keyed on the group id and held across every retry, so patches taken through
        // this lock for the same group run one at a time.
        using (await scimConcurrencyHandler.GetTeamLock(request.GroupId).LockAsync(cancellationToken))
        {
            // Allows 25 tries in total. Each team-only conflict decrements the counter, and the
            // conflict that brings it to 0 is rethrown instead of retried.
            var remainingAttempts = 25;

            while (true)
                try
                {
                    // Each try runs in a new unit of work, so the team is reloaded and every
                    // operation is applied again to current data.
                    return await unitOfWorkExecutor
                                 .Execute<IDocumentStore<Team, string>, ModifyGroupResponse>(
                                     async (teamDocumentStore, ct) => await HandleCore(request, teamDocumentStore, ct),
                                     cancellationToken, "HandleCore");
                }
                catch (DbUpdateConcurrencyException ex) when (ex.Entries.All(x => x.Entity is Team))
                {
                    // Only conflicts whose every entry is a Team get here. Any other concurrency
                    // conflict falls to the general catch below, which logs and rethrows it.
                    remainingAttempts--;

                    if (remainingAttempts == 0)
                        throw;

                    logger.Information(ex, "DbUpdateConcurrencyException occurred while modifying team {TeamId}. Retrying...",
                                       request.GroupId);
                }
                catch (DomainException ex) when (ex.Message.StartsWith("One or more referenced users do not exist: "))
                {
                    // The domain error about missing referenced users is recognised by its message
                    // prefix and returned as a 400 invalidValue. Other domain errors reach the
                    // general catch.
                    throw new ScimException(ex.Message, HttpStatusCode.BadRequest, ScimErrorType.InvalidValue);
                }
                catch (Exception ex)
                {
                    // This includes ScimException and NotSupportedException raised while applying
                    // operations. They are logged with the group id and rethrown unchanged.
                    logger.Error(ex, "Exception occurred while modifying team {TeamId}, handler failed", request.GroupId);
                    throw;
                }
        }
    }

    private async Task<ModifyGroupResponse> HandleCore(ModifyGroupCommand request,
                                                       IDocumentStore<Team, string> teamDocumentStore,
                                                       CancellationToken cancellationToken)
    {
        // A null result or a team of any other type is reported as not found, so only configurable
        // teams can be patched.
        var team = await teamDocumentStore.GetAsync(request.GroupId, cancellationToken);

        if (team is not ConfigurableTeam configurableTeam)
            throw new EntityNotFoundException();

        var operations = request.ToPathBasedPatchOperations();

        if (operations.Length == 0)
            throw new ScimException("At least one Operation is required.", HttpStatusCode.BadRequest,
                                    ScimErrorType.InvalidValue);

        // Operations change the in-memory team in request order. If one throws, the loop stops
        // before Update, so no changes are saved.
        foreach (var operation in operations)
        {
            HandlePatchOperation(operation, configurableTeam);
        }

        await teamDocumentStore.Update(team, cancellationToken);

        return new ModifyGroupResponse();
    }

    private void HandlePatchOperation(PatchOperation operation, ConfigurableTeam configurableTeam)
    {
        // Operations without a path, which patch the whole resource, are rejected before the
        // attribute is examined.
        if (operation.Path == null)
        {
            throw new ScimException("The Path property is currently required for all operations",
                                    HttpStatusCode.BadRequest, ScimErrorType.InvalidSyntax);
        }

        if (operation.Path.Filter != null)
        {
            throw new ScimException("Filters are not supported for attribute paths with groups",
                                    HttpStatusCode.BadRequest, ScimErrorType.InvalidSyntax);
        }

        // Unknown attributes count as success, so they are logged and skipped rather than failing
        // the patch. A false result, such as displayName with Add, becomes NotSupportedException.
        var successfulPatch = operation.Path.Attribute switch
        {
            AttributeDisplayName => TryPatchDisplayName(operation, configurableTeam),
            AttributeMembers => TryPatchMembers(operation, configurableTeam),
            _ => IgnoreUnknownAttribute(operation)
        };

        if (!successfulPatch)
        {
            throw new NotSupportedException(
                $"The attribute '{operation.Path.Attribute}' and operation '{operation.Op}' is not supported.");
        }
    }

    private bool IgnoreUnknownAttribute(PatchOperation operation)
    {
        logger.Information("Ignoring unsupported SCIM Group modification attribute {Attribute}", operation.Path?.Attribute);
        return true;
    }

    static bool TryPatchDisplayName(PatchOperation operation, ConfigurableTeam team)
    {
        // Only Replace is accepted for displayName. Any other op returns false.
        if (operation.Op.GetValueOrDefault() != OperationType.Replace)
            return false;

        if (operation.Path?.Filter != null)
        {
            throw new InvalidScimFilterException($"The filter '{operation.Path.Filter}' is not supported.");
        }

        var displayName = operation.GetRequiredValueAs<string>();

        // Null, empty or whitespace-only names are rejected, and the team id is put in the
        // message.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ScimException($"displayName cannot be empty for team {team.Id}",
                                    HttpStatusCode.BadRequest, ScimErrorType.InvalidValue);
        }

        team.ChangeName(displayName);
        return true;
    }

    private bool TryPatchMembers(PatchOperation operation, ConfigurableTeam team)
    {
        if (operation.Path?.Filter != null)
        {
            throw new InvalidScimFilterException($"The filter '{operation.Path.Filter}' is not supported.");
        }

        // Team ids in the value are dropped with a warning before the op is chosen, so Add,
        // Replace and Remove only ever act on user ids.
        IReadOnlyList<UserId> userIds =
            operation.GetRequiredValueAs<List<ModifyGroupCommand.GroupMember>>().Select<ModifyGroupCommand.GroupMember, UserId>(m => m.Value.ToUserId()).OmitTeamIdsWithScimWarning(logger).ToList();
        switch (operation.Op)
        {
            case OperationType.Add:
                AddMembers(team, userIds);
                return true;
            // Replace first removes every current member, then adds the given users. With an empty
            // list the team ends up with no members.
            case OperationType.Replace:
                RemoveMembers(team);
                AddMembers(team, userIds);
                return true;
            case OperationType.Remove:
                RemoveMembers(team, userIds);
                return true;
        }

        // Any other op, including a missing one, returns false, which the caller turns into
        // NotSupportedException.
        return false;
    }

    private void AddMembers(ConfigurableTeam team, IReadOnlyList<UserId> userIds)
    {
        // Existence of every id is checked in the team's space before any is added, so one unknown
        // user means none are added.
        ChangeMembersQueries.EnsureUsersExist(existenceChecker, userIds, AttributeMembers, team.SpaceId);
        foreach (var userId in userIds)
        {
            team.AddTeamMember(userId);
        }
    }

    private void RemoveMembers(ConfigurableTeam team, IEnumerable<UserId>? userIds = null)
    {
        // When no ids are given, every current member is removed.
        userIds ??= team.TeamMembers.Select(m => m.UserId);
        foreach (var userId in userIds)
        {
            // Ids that are not members are skipped rather than treated as errors.
            if (team.ContainsMember(new User(userId)))
                team.RemoveTeamMember(userId);
        }
    }
}
