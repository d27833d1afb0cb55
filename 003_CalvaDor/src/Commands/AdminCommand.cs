/*
 * Turns command-line options into one of a few admin-granting modes and writes the result to the
 * store. The option callbacks set fields during parsing, then Start validates them with
 * DetermineMode and waits if asked. It holds a cluster-wide mutex, initialises the store and opens
 * one read-committed transaction. It then runs exactly one of the three Add methods. Each Add
 * method creates or updates a user or team, records audit events through the event store and ends
 * with the caller's single commit, so a thrown ControlledFailureException leaves nothing
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Persistence;
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Validation;
using Octopus.Core.Threading;
using Octopus.Data;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Resources;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;
using ApiKey = Octopus.Core.Model.Users.ApiKey;

namespace CalvaDor.Commands
{
    /// <summary>
    /// Command that makes a user, a service account, an external security group or an external
    /// group/role a member of the administrators team.
    /// </summary>
    public class AdminCommand : AbstractStandardCommand
    {
        /// <summary>
        /// Each dependency is wrapped in Lazy, so it is only built when its Value is first read,
        /// and that only happens inside Start and the methods it calls.
        /// </summary>
        readonly Lazy<IRawRelationalStore> storageEngine;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IUpdateableUserStore> updateableUserStore;
        readonly Lazy<IOctopusUserStore> userStore;
        readonly Lazy<IEnumerable<ICanMatchExternalUser>> externalUserMatcher;
        readonly Lazy<IEnumerable<ICanSearchExternalGroups>> externalGroupSearchers;
        readonly Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders;
        readonly Lazy<IRawEventStore> eventStore;
        readonly Lazy<IIdAllocator> idAllocator;
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;

        /// <summary>
        /// Message raised by DetermineMode when no mode flag, or a combination of them, is
        /// selected.
        /// </summary>
        public const string InvalidArgumentsToDetermineMode = "Invalid arguments. One of username, externalGroup or external group/role Id must be specified";
        /// <summary>
        /// Raised when a password comes with a group or group/role mode rather than with a
        /// username.
        /// </summary>
        public const string PasswordWithUsername = "Password can only be used in conjunction with username";
        public const string InvalidArgumentsGroupOrRoleNeedsDescription = "Invalid argument combination. When specifying an external group/role Id you must also provide an external group/role description";

        /// <summary>
        /// Option values filled in by the callbacks registered in the constructor, before Start
        /// runs; unset options stay null or zero.
        /// </summary>
        string username;
        string email;
        string password;
        /// <summary>
        /// Delay in milliseconds applied in Start; only values above 20 cause a wait.
        /// </summary>
        int wait;
        string groupName;
        string groupOrRoleId;
        string groupOrRoleDescription;
        string apiKey;
        /// <summary>
        /// Stays null unless externalId parsed as a GUID; a non-null value makes AddAdminUser set
        /// it on the user.
        /// </summary>
        Guid? identificationToken;

        string oidcIdentityName;
        /// <summary>
        /// Only ever holds an absolute HTTPS URI, because the option callback rejects anything
        /// else.
        /// </summary>
        Uri oidcIdentityIssuer;
        string oidcIdentitySubject;
        string oidcIdentityAudience;

        public AdminCommand(
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IStoreInitializer> storeInitializer,
            IApplicationInstanceSelector instanceSelector,
            Lazy<IUpdateableUserStore> updateableUserStore,
            Lazy<IOctopusUserStore> userStore,
            Lazy<IEnumerable<ICanMatchExternalUser>> externalUserMatcher,
            Lazy<IEnumerable<ICanSearchExternalGroups>> externalGroupSearchers,
            Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders,
            Lazy<IRawEventStore> eventStore,
            Lazy<IIdAllocator> idAllocator,
            Lazy<INonThrottledClusterWideMutex> clusterWideMutex,
            ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger)
            : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.storageEngine = storageEngine;
            this.storeInitializer = storeInitializer;
            this.updateableUserStore = updateableUserStore;
            this.userStore = userStore;
            this.externalUserMatcher = externalUserMatcher;
            this.externalGroupSearchers = externalGroupSearchers;
            this.authenticationProviders = authenticationProviders;
            this.eventStore = eventStore;
            this.idAllocator = idAllocator;
            this.clusterWideMutex = clusterWideMutex;

            // int.Parse throws on a non-numeric value, so a bad wait fails during option parsing.
            Options.Add("wait=", "Milliseconds to wait", v =>
            {
                wait = int.Parse(v);
            });
            Options.Add("username=|user=", "The username of the administrator to create/modify", v =>
            {
                username = v;
            });
            Options.Add("email=", "The email of the administrator to create/modify", v =>
            {
                email = v;
            });
            Options.Add("password=", "The password to set for the administrator", v =>
            {
                password = v;
            }, false, true);
            Options.Add("apiKey=", "The API Key to set for the administrator. If this is set and no password is provided then a service account user will be created. If this is set and a password is also set then a standard user will be created.", v =>
            {
                apiKey = v;
            }, false, true);
            Options.Add("externalGroup=", "The partial name of an Active Directory group to add to the administrators team", v =>
            {
                groupName = v;
            });
            Options.Add("externalGroupId=|externalRoleId=", "The id of an external (e.g. AzureAD, Okta) group/role to add to the administrators team", v =>
            {
                groupOrRoleId = v;
            });
            Options.Add("externalGroupDescription=|externalRoleDescription=", "The description of an external (e.g. AzureAD, Okta) group/role to add to the administrators team", v =>
            {
                groupOrRoleDescription = v;
            });
            // Blank or whitespace values are ignored and leave identificationToken null; any other
            // value must parse as a GUID or parsing stops with a ControlledFailureException.
            Options.Add("externalId=", "The External ID to set for the administrator.", v =>
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    if (Guid.TryParse(v, out var externalId))
                    {
                        identificationToken = externalId;
                    }
                    else
                    {
                        throw new ControlledFailureException("externalId must be a GUID");
                    }
                }
            }, isHidden: true);
            // The OIDC options are hidden from help output; DetermineMode later checks that they
            // are only used for a service account.
            Options.Add("oidcIdentityName=", "The Name if the OIDC Identity", v =>
            {
                oidcIdentityName = v;
            }, isHidden: true);
            Options.Add("oidcIdentityIssuer=", "The Issuer of the OIDC Identity", v =>
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    if (Uri.TryCreate(v, UriKind.Absolute, out var result) && result.Scheme == Uri.UriSchemeHttps)
                    {
                        oidcIdentityIssuer = result;
                    }
                    else
                    {
                        throw new ControlledFailureException("oidcIdentityIssuer must be a valid Uri using HTTPS");
                    }
                }
            }, isHidden: true);
            Options.Add("oidcIdentitySubject=", "The Subject of the OIDC Identity", v =>
            {
                oidcIdentitySubject = v;
            }, isHidden: true);
            Options.Add("oidcIdentityAudience=", "The Audience of the OIDC Identity", v =>
            {
                oidcIdentityAudience = v;
            }, isHidden: true);

            Options.AddSkipDatabaseCompatabilityCheck();
            Options.AddSkipDatabaseSchemaUpgradeCheck();
        }

        /// <summary>
        /// Validates the options before any waiting, locking or database work, so bad arguments
        /// fail fast without touching the store.
        /// </summary>
        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            var mode = DetermineMode(username, password, groupName, groupOrRoleId, groupOrRoleDescription, apiKey, oidcIdentityName, oidcIdentityIssuer, oidcIdentitySubject, oidcIdentityAudience);

            // Example: wait=10 does not delay at all, wait=500 delays half a second unless
            // cancelled.
            if (wait > 20)
                await Task.Delay(wait, cancellationToken);

            // The mutex stays held across store initialisation, the transaction and its commit,
            // and is released when the using block disposes it.
            using (await clusterWideMutex.Value.Acquire(CommandLineClusterWideMutexName, cancellationToken))
            {
                await storeInitializer.Value.Initialize(cancellationToken);
                // The mode-specific work gets its own one-minute timeout token, while the commit
                // below uses the caller's token.
                using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                using (var transaction = await storageEngine.Value.BeginTransactionAsync(nameof(AdminCommand), cancellationToken, IsolationLevel.ReadCommitted))
                {
                    // HasFlag(User) is true for both User (1) and ServiceUser (9), so both reach
                    // AddAdminUser with the mode passed on to pick the account type.
                    if (mode.HasFlag(Mode.User))
                    {
                        await AddAdminUser(transaction, mode, cts.Token);
                    }
                    else if (mode == Mode.ActiveDirectoryGroup)
                    {
                        await AddAdminActiveDirectoryGroup(transaction, cts.Token);
                    }
                    else if (mode == Mode.OAuthGroupOrRole)
                    {
                        await AddAdminOAuthGroupOrRole(transaction, cts.Token);
                    }

                    // Reached only if the chosen Add method did not throw; any exception skips the
                    // commit.
                    await transaction.CommitAsync(cancellationToken);

                    Logger.Information("Done.");
                }
            }
        }

        /// <summary>
        /// Finds or creates the user, re-enables a disabled user, applies the ExternalId, password,
        /// API key and OIDC identity options, and finally ensures the user is in the administrators
        /// team. Every change goes through the given transaction and is paired with an audit event.
        /// </summary>
        async Task AddAdminUser(IRawWriteQueryExecutor transaction, Mode mode, CancellationToken cancellationToken)
        {
            Logger.Information("Creating or modifying administrator {Username}", username);

            // Exact username match against users already stored; a null result leads to the
            // external-identity and creation path.
            var user = transaction
                .Query<User>()
                .FirstOrDefault(u => u.Username == username);

            // Descriptors are only built from non-blank input; the OIDC descriptor needs name,
            // issuer and subject, while audience may be null.
            var apiKeyDescriptor = string.IsNullOrWhiteSpace(apiKey) ? null : new ApiKeyDescriptor("Api access", apiKey);
            var oidcIdentityRequiredPropertiesProvided = new[] { !string.IsNullOrWhiteSpace(oidcIdentityName), oidcIdentityIssuer != null, !string.IsNullOrWhiteSpace(oidcIdentitySubject) };
            var oidcIdentityDescriptor = oidcIdentityRequiredPropertiesProvided.All(x => x) ? new OidcIdentityDescriptor(oidcIdentityName, oidcIdentityIssuer, oidcIdentitySubject, oidcIdentityAudience) : null;

            if (user == null)
            {
                Identity externalIdentity = null;
                try
                {
                    // Select is lazy, so FirstOrDefault stops at the first matcher that returns a
                    // non-null identity and later matchers are not called.
                    externalIdentity = externalUserMatcher.Value
                        .Select(x => x.Match(username, cancellationToken))
                        .FirstOrDefault(x => x != null);
                }
                catch (Exception x)
                {
                    // A matcher failure is logged and swallowed, leaving externalIdentity null so
                    // the command continues as if nothing matched.
                    Logger.Error(x, "Error matching identities for user {Username}. We will attempt to match this user again next time the server is restarted or if they log in interactively.", username);
                }

                if (externalIdentity is not null)
                {
                    //if the user already exists they should have been retrieved above
                    //so load the user now
                    user = updateableUserStore.Value.GetByIdentity(externalIdentity)
                        .SingleOrDefault() as User;
                }

                // Still null when no external identity matched or no stored user holds it, so a
                // new user is created.
                if (user == null)
                {
                    // Creation needs at least one way to identify or sign in the user; with only a
                    // username and nothing else the command stops here.
                    if (string.IsNullOrWhiteSpace(password) && string.IsNullOrWhiteSpace(email) && externalIdentity == null && apiKeyDescriptor == null && oidcIdentityDescriptor == null)
                    {
                        throw new ControlledFailureException("No password was specified and username could not be verified.");
                    }

                    Logger.Information("Creating user {Username}", username);
                    using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                    {
                        if (apiKeyDescriptor != null)
                            Logger.Information("Creating API Key");
                        if (oidcIdentityDescriptor != null)
                            Logger.Information("Creating OIDC Identity");

                        // allowExistingUser is true; isService is set only when DetermineMode
                        // returned ServiceUser, i.e. a username with an API key or OIDC properties
                        // and no password.
                        var result = await updateableUserStore.Value.CreateAsync(username, username, email, cts.Token, null, externalIdentity == null ? null : new[] { externalIdentity }, apiKeyDescriptor, isService: mode is Mode.ServiceUser, allowExistingUser: true, password: password, identificationToken: identificationToken, oidcIdentity: oidcIdentityDescriptor);
                        // A failure result becomes a ControlledFailureException, so nothing from
                        // this run is committed.
                        if (result is IFailureResult failure)
                            throw new ControlledFailureException("Error creating user. " + failure.ErrorString);

                        // Anything that is not a failure is treated as a success carrying the
                        // user, and the cast to User is needed for the updates below.
                        user = (User)((ISuccessResult<IUser>)result).Value;

                        await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.General).Append(user.GetType().DisplayName()).Append(" ").AppendReference(user.Username, user.Id).Append(" was created using the admin command line"), cancellationToken);
                        if (apiKeyDescriptor != null)
                        {
                            await eventStore.Value.StoreAsync(transaction, BuildTheCreatedApiKeyEvent(user, apiKeyDescriptor), cancellationToken);
                        }

                        if (oidcIdentityDescriptor != null)
                        {
                            await eventStore.Value.StoreAsync(transaction, BuildTheCreatedOidcIdentityEvent(user, oidcIdentityDescriptor), cancellationToken);
                        }
                    }
                }
            }
            else if (!user.IsActive)
            {
                // Only users found by username in the first lookup reach this branch; a user found
                // through an external identity is not re-enabled here.
                user.IsActive = true;
                Logger.Information("User was disabled; re-enabling");
                transaction.Update(user);
                await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.Modified).Append(user.GetType().DisplayName()).Append(" ").AppendReference(user.Username, user.Id).Append(" was re-enabled using the admin command line"), cancellationToken);
            }

            if (identificationToken != null)
            {
                try
                {
                    Logger.Information("Setting ExternalId for user {Username}", username);

                    // Looks for any other user that already holds this ExternalId; the current
                    // user may already have it and is excluded.
                    var userExistsWithExternalId = await transaction.Query<User>().Where(x =>
                        x.IdentificationToken == identificationToken &&
                        x.Id != user.Id).AnyAsync(cancellationToken);
                    if (userExistsWithExternalId)
                    {
                        throw new ControlledFailureException("A user with this ExternalId already exists.");
                    }

                    user.ChangeIdentificationToken((Guid)identificationToken);
                    transaction.Update(user);

                    await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.Modified).Append(user.GetType().DisplayName()).Append(" ").AppendReference(user.Username, user.Id).Append(" set ExternalId using the admin command line"), cancellationToken);
                }
                catch (Exception e)
                {
                    // Every error in this block, including the duplicate check above, is rethrown
                    // with an "Error updating External Id." prefix.
                    throw new ControlledFailureException("Error updating External Id. " + e.Message);
                }
            }

            // Runs for existing and newly created users alike; for an existing user this replaces
            // the stored password.
            if (!string.IsNullOrWhiteSpace(password))
            {
                Logger.Information("Setting password for user {Username}", username);
                user.SetPassword(password);
                transaction.Update(user);

                await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.Modified).Append(user.GetType().DisplayName()).Append(" ").AppendReference(user.Username, user.Id).Append(" set password using the admin command line"), cancellationToken);
            }

            if (apiKeyDescriptor != null)
            {
                // Runs whether the user was just created or already existed, and turns a failure
                // result into a ControlledFailureException.
                var result = await userStore.Value.TryAddApiKey(transaction, user.Id, apiKeyDescriptor, cancellationToken);
                if (result is IFailureResult failure)
                    throw new ControlledFailureException("Error creating api key. " + failure.ErrorString);

                await eventStore.Value.StoreAsync(transaction, BuildTheCreatedApiKeyEvent(user, apiKeyDescriptor), cancellationToken);
            }

            if (oidcIdentityDescriptor != null)
            {
                // An identity is matched on service account, issuer and subject; name and audience
                // are the fields that can change in place.
                var oidcIdentity = await transaction
                    .Query<ServiceAccountOidcIdentity>()
                    .FirstOrDefaultAsync(i =>
                        i.ServiceAccountId == user.Id &&
                        i.Issuer == oidcIdentityDescriptor.Issuer &&
                        i.Subject == oidcIdentityDescriptor.Subject, cancellationToken);

                if (oidcIdentity != null)
                {
                    try
                    {
                        // Each changed field triggers its own Update call; if neither name nor
                        // audience differs, nothing is written.
                        if (oidcIdentity.Name != oidcIdentityDescriptor.Name)
                        {
                            Logger.Information("Updating OIDC Identity Name");

                            oidcIdentity.ChangeName(oidcIdentityDescriptor.Name);
                            transaction.Update(oidcIdentity);
                        }

                        if (oidcIdentity.Audience != oidcIdentityDescriptor.Audience)
                        {
                            Logger.Information("Updating OIDC Identity Audience");
                            oidcIdentity.ChangeAudience(oidcIdentityDescriptor.Audience);
                            transaction.Update(oidcIdentity);
                        }
                    }
                    catch (Exception x)
                    {
                        throw new ControlledFailureException("Error updating OIDC Identity. " + x.Message);
                    }
                }
                else
                {
                    try
                    {
                        Logger.Information("Creating OIDC Identity");

                        // The id is allocated before the entity is built, because the constructor
                        // takes it.
                        var id = await idAllocator.Value.AllocateIdAsync<ServiceAccountOidcIdentity, ServiceAccountOidcIdentityId>(cancellationToken);
                        var serviceAccountOidcIdentity = new ServiceAccountOidcIdentity(id, user, oidcIdentityDescriptor.Name, oidcIdentityDescriptor.Issuer, oidcIdentityDescriptor.Subject, oidcIdentityDescriptor.Audience);
                        await transaction.InsertAsync(serviceAccountOidcIdentity, cancellationToken);

                        await eventStore.Value.StoreAsync(transaction, BuildTheCreatedOidcIdentityEvent(user, oidcIdentityDescriptor), cancellationToken);
                    }
                    catch (Exception x)
                    {
                        throw new ControlledFailureException("Error creating OIDC Identity. " + x.Message);
                    }
                }
            }

            // Runs for every user path, so a reactivated or unchanged user is still checked for
            // membership.
            var team = await transaction.LoadAsync<ConfigurableTeam>(Team.OctopusAdministratorsTeamId, cancellationToken);
            // Unlike the group paths, a missing team here raises ApplicationException rather than
            // ControlledFailureException.
            if (team == null) throw new ApplicationException("Octopus Administrators team does not exist");
            // Adding is skipped when the user is already a member, so repeated runs add no
            // duplicate members or events.
            if (!team.ContainsMember(user))
            {
                Logger.Information("Adding user {Username} to the {TeamName} team", username, team.Name);
                team.AddTeamMember(user.Id);
                transaction.Update(team);
                await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.Modified).Append(user.GetType().DisplayName()).Append(" ").AppendReference(user.Username, user.Id).Append(" was added to ").AppendReference(team.Name, team.Id).Append(" using the admin command line"), cancellationToken);
            }
        }

        /// <summary>
        /// Resolves groupName to exactly one external security group across all searchers and adds
        /// it to the administrators team, unless the team already has it.
        /// </summary>
        async Task AddAdminActiveDirectoryGroup(IRawWriteQueryExecutor transaction, CancellationToken cancellationToken)
        {
            // Requires at least one enabled provider whose identity type is ExternalSecurityGroup
            // before any search runs.
            if (authenticationProviders.Value.None(x => x.IsEnabled && x.GetAuthenticationProviderElement().IdentityType == IdentityType.ExternalSecurityGroup))
            {
                throw new ControlledFailureException("There are no enabled authentication providers that support external groups (e.g. Active Directory)");
            }

            var team = await transaction.LoadAsync<ConfigurableTeam>(Team.OctopusAdministratorsTeamId, cancellationToken);
            if (team == null) throw new ControlledFailureException("Octopus Administrators team does not exist");

            // One search result per searcher, all evaluated eagerly by ToArray.
            var groups = externalGroupSearchers.Value
                .Select(x => x.Search(groupName, cancellationToken))
                .ToArray();
            // Stops when there are no searchers or every result is a success with an empty group
            // list.
            if (!groups.Any() ||
                groups.All(r => r is ISuccessResult<ExternalSecurityGroupResult> success && !success.Value.Groups.Any()))
            {
                throw new ControlledFailureException($"Unable to locate a group matching {groupName}");
            }

            // Example: two searchers each returning a matching group give a count of 2 and stop
            // here, even if each found only one group.
            if (groups.Count(r => r is ISuccessResult<ExternalSecurityGroupResult> success && success.Value.Groups.Any()) > 1)
            {
                throw new ControlledFailureException($"More than 1 provider located a group matching {groupName}");
            }

            // Picks the only successful result with groups; a single search matching several
            // groups is rejected just below.
            var success = groups.OfType<ISuccessResult<ExternalSecurityGroupResult>>().First(r => r.Value.Groups.Any());
            if (success.Value.Groups.Length > 1)
            {
                throw new ControlledFailureException($"More than 1 group located matching {groupName}");
            }

            var externalSecurityGroup = success.Value.Groups.Single();

            // Compares by group id, so the same group added under a different display name is
            // still treated as present.
            if (team.TeamExternalSecurityGroups.Any(i => i.GroupId == externalSecurityGroup.Id))
            {
                Logger.Information("{TeamName} team already contains external group {GroupName}", team.Name, externalSecurityGroup.DisplayName);
                return;
            }

            team.AddExternalSecurityGroup(new NamedReferenceItem(externalSecurityGroup.Id, externalSecurityGroup.DisplayName, externalSecurityGroup.DisplayIdAndName));
            Logger.Information("Adding group {GroupName} to the {TeamName} team", externalSecurityGroup.DisplayName, team.Name);
            transaction.Update(team);
            await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.Modified).Append("Group " + externalSecurityGroup.DisplayName + " was added to ").AppendReference(team.Name, team.Id).Append(" using the admin command line"), cancellationToken);
        }

        /// <summary>
        /// Adds the externally issued group/role id given on the command line to the administrators
        /// team without searching any provider; description validity was already checked by
        /// DetermineMode.
        /// </summary>
        async Task AddAdminOAuthGroupOrRole(IRawWriteQueryExecutor transaction, CancellationToken cancellationToken)
        {
            // Requires at least one enabled provider whose identity type is
            // ExternalRoleBasedAccessControl.
            if (authenticationProviders.Value.None(x => x.IsEnabled && x.GetAuthenticationProviderElement().IdentityType == IdentityType.ExternalRoleBasedAccessControl))
            {
                throw new ControlledFailureException("There are no enabled authentication providers that support external groups/roles");
            }

            var team = await transaction.LoadAsync<ConfigurableTeam>(Team.OctopusAdministratorsTeamId, cancellationToken);
            if (team == null) throw new ControlledFailureException("Octopus Administrators team does not exist");

            // Exact id match against existing team entries; a match returns without writing or
            // logging an event.
            if (team.TeamExternalSecurityGroups.Any(i => i.GroupId == groupOrRoleId))
            {
                Logger.Information("{TeamName} team already contains external group/role {TeamId}", team.Name, groupOrRoleId);
                return;
            }

            team.AddExternalSecurityGroup(new NamedReferenceItem(groupOrRoleId, groupOrRoleDescription, true));
            Logger.Information("Adding group/role {TeamId} to the {TeamName} team", groupOrRoleId, team.Name);
            transaction.Update(team);
            await eventStore.Value.StoreAsync(transaction, Event.Build(EventCategory.Modified).Append("Group/role Id " + groupOrRoleId + " was added to ").AppendReference(team.Name, team.Id).Append(" using the admin command line"), cancellationToken);
        }

        /// <summary>
        /// Will return the mode for the inputs or throw an exception if they do not match a mode type
        /// </summary>
        /// <exception cref="ControlledFailureException">If none of the inputs match a mode type</exception>
        /// <exception cref="ControlledFailureException">If the inputs result in multiple modes being selected</exception>
        internal static Mode DetermineMode(string username, string password, string groupName, string groupOrRoleId, string groupOrRoleDescription, string apiKey, string oidcIdentityName, Uri oidcIdentityIssuer, string oidcIdentitySubject, string oidcIdentityAudience)
        {
            // Every input counts as provided only when it is not null, empty or whitespace.
            var usernameProvided = !string.IsNullOrWhiteSpace(username);
            var passwordProvided = !string.IsNullOrWhiteSpace(password);
            var groupNameProvided = !string.IsNullOrWhiteSpace(groupName);
            var groupOrRoleProvided = !string.IsNullOrWhiteSpace(groupOrRoleId);
            var groupOrRoleDescriptionProvided = !string.IsNullOrWhiteSpace(groupOrRoleDescription);
            var apiKeyProvided = !string.IsNullOrWhiteSpace(apiKey);
            var oidcIdentityRequiredPropertiesProvided = new[] { !string.IsNullOrWhiteSpace(oidcIdentityName), oidcIdentityIssuer != null, !string.IsNullOrWhiteSpace(oidcIdentitySubject) };
            // Union removes duplicate values, so this array holds each of true and false at most
            // once; Any(x => x) still reports whether any of the four OIDC inputs was given.
            var oidcIdentityPropertiesProvided = oidcIdentityRequiredPropertiesProvided.Union(new[] { !string.IsNullOrWhiteSpace(oidcIdentityAudience) }).ToArray();

            // Flags are combined and then required to equal exactly one allowed value. Example:
            // username plus externalGroup gives User|ActiveDirectoryGroup = 3, which fails the
            // check below.
            var mode = Mode.None;
            if (usernameProvided)
                mode |= Mode.User;
            if (groupNameProvided)
                mode |= Mode.ActiveDirectoryGroup;
            if (groupOrRoleProvided)
                mode |= Mode.OAuthGroupOrRole;
            // Example: username with apiKey and no password gives 1 | 9 = 9 (ServiceUser); adding
            // a password keeps mode at 1 (User), so a standard user gets the key.
            if (usernameProvided && (apiKeyProvided || oidcIdentityPropertiesProvided.Any(x => x)))
                if (!passwordProvided)
                    mode |= Mode.ServiceUser;

            // Rejects None (no inputs) and every multi-mode combination, leaving exactly one of
            // the four modes.
            if (mode is not (Mode.User or Mode.ActiveDirectoryGroup or Mode.OAuthGroupOrRole or Mode.ServiceUser))
                throw new ControlledFailureException(InvalidArgumentsToDetermineMode);

            // Passwords are only accepted alongside a username; group modes with a password stop
            // here.
            if (passwordProvided && (mode == Mode.ActiveDirectoryGroup || mode == Mode.OAuthGroupOrRole))
                throw new ControlledFailureException(PasswordWithUsername);

            // An external group/role id needs a non-blank description; an Active Directory group
            // name does not.
            if (mode == Mode.OAuthGroupOrRole && !groupOrRoleDescriptionProvided)
                throw new ControlledFailureException(InvalidArgumentsGroupOrRoleNeedsDescription);

            // Only plain User mode can carry a password here, because a password prevents
            // ServiceUser from being set.
            if (mode == Mode.User && passwordProvided && !PasswordValidator.IsPasswordStrongEnough(password))
                throw new ControlledFailureException("The password was too weak. Please try including a mix of numbers, uppercase and lowercase letters, and special characters.");

            // Format check runs for any mode; only User and ServiceUser modes use the key
            // afterwards.
            if (apiKeyProvided)
            {
                if (!apiKey.StartsWith(ApiKey.Prefix))
                    throw new ControlledFailureException($"The api key needs to start with '{ApiKey.Prefix}'.");

                // Each character after the prefix must be a digit or an uppercase letter. Example:
                // prefix followed by "AB12" passes, prefix followed by "ab12" fails on 'a'.
                if (Enumerable.Any(apiKey.Substring(ApiKey.Prefix.Length), static c => !char.IsDigit(c) && (!char.IsLetter(c) || !char.IsUpper(c))))
                    throw new ControlledFailureException($"The api key needs to start with '{ApiKey.Prefix}' and after only upper cased letters and/or digits.");
            }

            // Example: username plus only oidcIdentityAudience sets ServiceUser, passes the mode
            // check, then fails here because name, issuer and subject are missing.
            void ValidateOidcIdentity()
            {
                if (oidcIdentityPropertiesProvided.Any(x => x))
                {
                    // With a password present the mode stays User, so any OIDC input together with
                    // a password is rejected here.
                    if (mode != Mode.ServiceUser)
                        throw new ControlledFailureException("OIDC Identities are only supported for Service Accounts");

                    if (!oidcIdentityRequiredPropertiesProvided.All(x => x))
                        throw new ControlledFailureException("oidcIdentityName, oidcIdentityIssuer and oidcIdentitySubject must all be provided");
                }
            }

            ValidateOidcIdentity();

            return mode;
        }

        static EventBuilder BuildTheCreatedApiKeyEvent(User user, ApiKeyDescriptor apiKeyDescriptor)
            => BuildTheCreatedChildResourceEvent(user, $"API key '{apiKeyDescriptor.Purpose}' for ");

        static EventBuilder BuildTheCreatedOidcIdentityEvent(User user, OidcIdentityDescriptor oidcIdentityDescriptor)
            => BuildTheCreatedChildResourceEvent(user, $"OIDC Identity '{oidcIdentityDescriptor.Name}' for ");

        /// <summary>
        /// Shared text for child-resource creation events: the resource description, then a
        /// reference to the owning user.
        /// </summary>
        static EventBuilder BuildTheCreatedChildResourceEvent(User user, string resourceDescription)
            => Event.Build(EventCategory.General)
                .Append(resourceDescription)
                .AppendReference(user.Username, user.Id)
                .Append($" was created using the admin command line");

        /// <summary>
        /// Bit flags so DetermineMode can combine them; ServiceUser is 9 and includes the User bit,
        /// which is why HasFlag(User) matches it.
        /// </summary>
        [Flags]
        public enum Mode
        {
            None = 0,
            User = 1,
            ActiveDirectoryGroup = 2,
            OAuthGroupOrRole = 4,
            ServiceUser = User | 8
        }
    }
}
