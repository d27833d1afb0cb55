/*
 * Models a user account as an aggregate holding its login name, display name, email, password
 * hash, active and service flags, token cutoff times, external login identities, and security
 * group ids grouped by provider. Mutation methods check their rules and throw DomainException on
 * bad input. Any change to security groups queues a single pending
 * UserSecurityGroupsChangedDomainEvent. UserAudit and UserExport take snapshots of a user, and the
 * private import constructor rebuilds one from an export. UserSecurityGroupsPropertyConverter
 * turns the provider group set into a dictionary keyed by provider. UserEntityTypeConfiguration
 * maps groups, identities and claims as owned collections with shadow long keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Repositories;
using Octopus.Core.Resources.Validation;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Util;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Users
{
    [UniqueConstraint("UserUsernameUnique", "A user with this username already exists. Please provide a different username.", nameof(Username))]
    [DetailsNotAudited]
    [Table("User")]
    [GenerateIExportable]
    [GenerateIAuditable]
    public partial class User : Aggregate, IDocument<UserId>, IUser
    {
        public static readonly UserId GuestUserId = "users-guest".ToUserId();
        public static readonly UserId SystemUserId = "users-system".ToUserId();
        /// <summary>
        /// Backing list for Identities. Only ChangeIdentities, AddIdentities, RemoveIdentity,
        /// RemoveAllIdentities and the import constructor change it.
        /// </summary>
        List<Identity> identities;

        /// <summary>
        /// Builds SystemUser once. It goes through the public constructor, so IsActive starts true
        /// and the initializer then sets it to false. Username is assigned straight through the
        /// private setter, so ChangeUsername's checks do not run.
        /// </summary>
        static User()
        {
            SystemUser = new User(SystemUserId)
                         {
                             IsActive = false,
                             EmailAddress = String.Empty,
                             DisplayName = "System",
                             IdentificationToken = Guid.NewGuid(),
                             IsService = true,
                             Username = "system"
                         };
        }

        HashSet<SecurityGroups> securityGroups = new HashSet<SecurityGroups>();

        /// <summary>
        /// A new user is active, gets a fresh identification token and has Created set to now. The
        /// cutoffs start at default(DateTimeOffset), so the RevokeSessions guard passes. That call
        /// sets both cutoffs to the current second, so any token stamped earlier than creation
        /// fails validation.
        /// </summary>
        public User(UserId id)
        {
            this.Id = id;
            Username = null;
            IsActive = true;
            IdentificationToken = Guid.NewGuid();
            this.identities = new List<Identity>();
            SecurityGroups = new HashSet<SecurityGroups>();
            Created = DateTimeOffset.Now;
            RevokeSessions(DateTimeOffset.Now);
        }

        /// <summary>
        /// Sets the username without the guest reservation check, so internal callers can create a
        /// user named "guest".
        /// </summary>
        internal User(UserId id, string username) : this(id)
        {
            ChangeUsernameWithoutGuestCheck(username);
        }

        public UserId Id { get; internal set; }
        public string? Username { get; private set; }
        public string? DisplayName { get; set; }
        public string? EmailAddress { get; set; }

        [AuditableProperty(Ignore = true)]
        [ExcludeFromAuditDiff]
        public EncodedPasswordHash? PasswordHashed { get; set; }

        public bool IsActive { get; set; }

        public bool IsService { get; set; }

        public Guid IdentificationToken { get; set; }
        /// <summary>
        /// Access tokens issued before this instant are rejected by ValidateAccessToken. It changes
        /// only through RevokeSessions or import.
        /// </summary>
        public DateTimeOffset AccessTokensNotBefore { get; private set; }
        public DateTimeOffset RefreshTokensNotBefore { get; private set; }
        public DateTimeOffset Created { get; private set; }

        /// <summary>
        /// Rebuilt on every read from all identities' searchable identifiers, compared
        /// case-insensitively. Identifiers "Bob" and "bob" from two identities end up as one entry.
        /// </summary>
        [ExportableProperty(Ignore = true)]
        public HashSet<string> ExternalIdentifiers => new(Identities.SelectMany(x => x.SearchableIdentifiers), StringComparer.OrdinalIgnoreCase);

        [ExportableProperty(ConverterType = typeof(UserIdentitiesPropertyConverter))]
        [AuditableProperty(ConverterType = typeof(UserIdentitiesPropertyConverter))]
        public IReadOnlyCollection<Identity> Identities
        {
            // The getter hands out the live list typed as read-only. The setter, used by import,
            // copies the incoming collection into a new list.
            get => identities;
            private set => identities = value.ToList();
        }

        string? INamed.Name => Username;

        public static User SystemUser { get; }

        /// <summary>
        /// False for service accounts and for the exact username "guest". This comparison is
        /// case-sensitive, unlike the one in ChangeUsername.
        /// </summary>
        public bool CanPasswordBeEdited => !IsService && Username != "guest";

        [ExportableProperty(ConverterType = typeof(UserSecurityGroupsPropertyConverter))]
        [AuditableProperty(ConverterType = typeof(UserSecurityGroupsPropertyConverter))]
        public IReadOnlySet<SecurityGroups> SecurityGroups
        {
            get => securityGroups;
            // The private setter copies the incoming set into a new HashSet, so later Clear and
            // Add calls do not touch the caller's set.
            private set => securityGroups = value.ToHashSet();
        }

        /// <summary>
        /// Removes every provider's entry and raises the change event even if the set was already
        /// empty.
        /// </summary>
        public void ClearSecurityGroupIds()
        {
            securityGroups.Clear();

            RaiseSecurityGroupsChangedDomainEvent();
        }

        public void ClearSecurityGroupIds(string provider)
        {
            // SingleOrDefault throws if two entries share the provider. If there is no entry, the
            // method returns without raising an event.
            var groupsForProvider = securityGroups.SingleOrDefault(g => g.Provider == provider);
            if (groupsForProvider == null) return;

            securityGroups.Remove(groupsForProvider);

            RaiseSecurityGroupsChangedDomainEvent();
        }

        /// <summary>
        /// Returns null when the provider has no entry, which is different from an entry with an
        /// empty group list.
        /// </summary>
        public IReadOnlyCollection<string>? GetSecurityGroups(string provider)
        {
            var groupsForProvider = SecurityGroups.SingleOrDefault(g => g.Provider == provider);
            return groupsForProvider?.GroupIds.Select(g => g.GroupId).ToList();
        }

        public IEnumerable<string> GetSecurityGroups()
        {
            // Flattens the group ids of all providers lazily. A group id held under two providers
            // appears twice.
            return SecurityGroups.SelectMany(x => x.GroupIds.Select(g => g.GroupId));
        }

        /// <summary>
        /// Replaces the whole set. Each incoming entry is rebuilt with a fresh list of its
        /// GroupIds, so the user does not share the caller's SecurityGroups objects or lists.
        /// </summary>
        public void ChangeSecurityGroups(IEnumerable<SecurityGroups> newSecurityGroups)
        {
            securityGroups.Clear();
            foreach (var securityGroup in newSecurityGroups)
            {
                securityGroups.Add(new SecurityGroups(securityGroup.Provider, securityGroup.GroupIds.ToList(), securityGroup.LastUpdated));
            }

            RaiseSecurityGroupsChangedDomainEvent();
        }

        public void ChangeSecurityGroupIds(string provider, IEnumerable<string>? ids, DateTimeOffset updated)
        {
            // A null list removes the provider's entry. An empty list instead keeps or creates the
            // entry with no groups.
            if (ids == null)
            {
                ClearSecurityGroupIds(provider);
                return;
            }

            var grps = ids.Select(id => SecurityGroup.Create(id)).ToList();

            // An existing entry for the provider is updated in place through ChangeGroups.
            // Otherwise a new entry is added with the given timestamp.
            var groupsForProvider = securityGroups.SingleOrDefault(g => g.Provider == provider);
            if (groupsForProvider != null)
            {
                groupsForProvider.ChangeGroups(grps, updated);
                RaiseSecurityGroupsChangedDomainEvent();
                return;
            }

            securityGroups.Add(new SecurityGroups(provider, grps, updated));
            RaiseSecurityGroupsChangedDomainEvent();
        }

        public void SetPassword(string? plainTextPassword)
        {
            // Service accounts never store a real hash. A blank password stores a marker value,
            // and a non-blank one throws.
            if (IsService)
            {
                if (!string.IsNullOrWhiteSpace(plainTextPassword))
                    throw new DomainException("A password cannot be supplied when creating a service account user");

                PasswordHashed = PasswordHasher.EncodedServiceAccountSpecifier;
                return;
            }

            // For normal users, a blank or null password clears the hash, and
            // ValidatePasswordAndReHashIfNeeded then returns false for any input.
            if (string.IsNullOrWhiteSpace(plainTextPassword))
            {
                PasswordHashed = null;
                return;
            }

            PasswordHashed = PasswordHasher.ForPasswords.Hash(plainTextPassword);
        }

        /// <summary>
        /// The strength check runs first. A strong password for a service account still throws,
        /// from inside SetPassword.
        /// </summary>
        public void ChangePasswordOnlyIfStrongEnough(string password)
        {
            if (!PasswordValidator.IsPasswordStrongEnough(password))
                throw new DomainException("The password was too weak. Please try including a mix of numbers, uppercase and lowercase letters, and special characters.");
            SetPassword(password);
        }

        public void RevokeSessions(DateTimeOffset validFrom)
        {
            // validFrom must be strictly later than both current cutoffs. Calling twice with the
            // same instant throws on the second call.
            if (validFrom <= AccessTokensNotBefore || validFrom <= RefreshTokensNotBefore)
                throw new DomainException("revoking sessions should not set the validFrom datetime to be at or before the current valid datetime");

            // this is required due to the precision difference between the two database types we support
            validFrom = DateTimeOffset.FromUnixTimeSeconds(validFrom.ToUnixTimeSeconds());

            // Both cutoffs always move together, so access and refresh tokens are revoked as one.
            // FromUnixTimeSeconds gives a UTC value truncated to whole seconds, for example
            // 10:00:05.730 becomes 10:00:05.000.
            AccessTokensNotBefore = validFrom;
            RefreshTokensNotBefore = validFrom;
        }

        public bool ValidateAccessToken(DateTimeOffset tokenIssuedAt)
        {
            // The check is inclusive: a token stamped exactly at the cutoff is accepted.
            return tokenIssuedAt >= AccessTokensNotBefore;
        }

        public bool ValidateRefreshToken(DateTimeOffset tokenIssuedAt)
        {
            return tokenIssuedAt >= RefreshTokensNotBefore;
        }

        /// <summary>
        /// Returns false at once when no hash is stored. passwordWasReHashed tells the caller that
        /// PasswordHashed changed and needs saving.
        /// </summary>
        public bool ValidatePasswordAndReHashIfNeeded(string plainTextPassword, out bool passwordWasReHashed)
        {
            passwordWasReHashed = false;

            if (PasswordHashed == null || string.IsNullOrWhiteSpace(PasswordHashed.Value))
                return false;

            switch (PasswordHasher.Verify(plainTextPassword, PasswordHashed))
            {
                case PasswordVerificationResult.Good:
                    return true;
                // The password matched under an older scheme, so it is re-hashed with the current
                // password hasher.
                case PasswordVerificationResult.GoodRequiresUpgrade:
                    PasswordHashed = PasswordHasher.ForPasswords.Hash(plainTextPassword);
                    passwordWasReHashed = true;
                    return true;
                case PasswordVerificationResult.Bad:
                    // The service account marker can never be matched by a password, so it skips
                    // the legacy fallback.
                    if (PasswordHashed == PasswordHasher.EncodedServiceAccountSpecifier) return false;
                    // Fallback for hashes in the older format. If the stored value equals the
                    // legacy hash of the input, the password is accepted and upgraded to the
                    // current hash.
                    if (TryHashUsingLegacyApproach(plainTextPassword, out var hashed) && PasswordHashed.Value == hashed)
                    {
                        PasswordHashed = PasswordHasher.ForPasswords.Hash(plainTextPassword);
                        passwordWasReHashed = true;
                        return true;
                    }

                    return false;
                default:
                    // Reached only if PasswordVerificationResult gains a value this switch does
                    // not handle.
                    throw new NotSupportedException("Unhandled PasswordVerificationResult");
            }
        }

        /// <summary>
        /// Legacy format: SHA-1 over the current Username followed by the password, encoded with
        /// Encoding.Default, then Base64. Because the username is part of the input, a legacy hash
        /// stops matching once the username changes. Any exception yields false with hashed left
        /// null.
        /// </summary>
        bool TryHashUsingLegacyApproach(string plainTextPassword, [NotNullWhen(true)] out string? hashed)
        {
            hashed = null;
            var value = Username + plainTextPassword;
            try
            {
                using var sha1CryptoProvider = SHA1.Create();
                var hashedPassword = sha1CryptoProvider.ComputeHash(Encoding.Default.GetBytes(value));
                hashed = Convert.ToBase64String(hashedPassword);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ChangeUsername(string username)
        {
            // "guest", "Guest" and similar are reserved. The shared rules below then still apply.
            if ("guest".Equals(username, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("The username cannot be changed to Guest as it is reserved.");
            ChangeUsernameWithoutGuestCheck(username);
        }

        [MemberNotNull(nameof(Username))]
        void ChangeUsernameWithoutGuestCheck(string username)
        {
            // Rejects blank input and "all" in any case, then stores the trimmed value.
            // MemberNotNull lets callers such as the internal constructor treat Username as set.
            if (string.IsNullOrWhiteSpace(username))
                throw new DomainException("Username is required");

            if ("all".Equals(username, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("The username cannot be All");

            this.Username = username.Trim();
        }

        public void ChangeDisplayName(string displayName)
        {
            // Only null is rejected. An empty or whitespace display name is accepted and stored
            // trimmed, possibly as "".
            if (displayName == null)
                throw new DomainException("Display Name is required");
            if ("all".Equals(displayName, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("The displayname cannot be All");
            this.DisplayName = displayName.Trim();
        }

        public void ChangeEmailAddress(string? emailAddress)
        {
            // Null or whitespace is stored as an empty string rather than null. Any other value is
            // stored trimmed.
            EmailAddress = emailAddress.NullIfNullOrWhitespace()?.Trim() ?? "";
        }

        public void ChangeIsActive(bool isActive)
        {
            IsActive = isActive;
        }

        public void ChangeIdentities(HashSet<Identity> identities)
        {
            // Rejects any set that has two identities with the same IdentityProviderName, then
            // replaces the whole list with a copy.
            if (identities.GroupBy(i => i.IdentityProviderName).Any(g => g.Count() > 1))
            {
                throw new DomainException("You cannot add multiple logins for the same identity provider.");
            }

            this.identities = identities.ToList();
        }

        public void AddIdentities(params Identity[] identities)
        {
            // Each new identity is compared with those already held using
            // IdentityExtensionMethods.Matches. Any match throws before anything is added.
            if (this.identities.Any(i => identities.Any(n => IdentityExtensionMethods.Matches(n, i))))
            {
                throw new DomainException("You cannot add multiple logins for the same identity provider.");
            }

            this.identities.AddRange(identities);
        }

        public void RemoveIdentity(Identity identity)
        {
            // Removal uses Identity's equality and does nothing if there is no equal entry.
            identities.Remove(identity);
        }

        public void RemoveAllIdentities()
        {
            identities.Clear();
        }

        public void ChangeIdentificationToken(Guid identificationToken)
        {
            IdentificationToken = identificationToken;
        }

        void RaiseSecurityGroupsChangedDomainEvent()
        {
            // Keeps at most one such event pending. For example, updating two providers in a row
            // still queues a single event.
            if (DomainEvents.Any(e => e is UserSecurityGroupsChangedDomainEvent)) return;
            DomainEvents.Raise(new UserSecurityGroupsChangedDomainEvent(this));
        }

        public UserAudit Audit()
        {
            return new UserAudit(this);
        }

        /// <summary>
        /// Import path that skips validation and constructor defaults. Collections go through the
        /// private setters and LastModified is carried over.
        /// </summary>
        User(UserExport input)
        {
            Id = input.Id;
            Username = input.Username;
            DisplayName = input.DisplayName;
            EmailAddress = input.EmailAddress;
            PasswordHashed = input.PasswordHashed;
            IsActive = input.IsActive;
            IsService = input.IsService;
            IdentificationToken = input.IdentificationToken;
            AccessTokensNotBefore = input.AccessTokensNotBefore;
            RefreshTokensNotBefore = input.RefreshTokensNotBefore;
            Created = input.Created;
            Identities = UserIdentitiesPropertyConverter.Import(input.Identities);
            SecurityGroups = UserSecurityGroupsPropertyConverter.Import(input.SecurityGroups);
            LastModified = input.LastModified;
        }

        public static User Import(UserExport other)
        {
            return new User(other);
        }

        public UserExport Export()
        {
            return new UserExport(this);
        }
    }

    /// <summary>
    /// Audit snapshot of a user. It leaves out the password hash, and ExternalIdentifiers is copied
    /// into a separate set.
    /// </summary>
    public class UserAudit
    {
        public UserId Id { get; }
        public string? Username { get; }
        public string? DisplayName { get; }
        public string? EmailAddress { get; }
        public bool IsActive { get; }
        public bool IsService { get; }
        public Guid IdentificationToken { get; }
        public DateTimeOffset AccessTokensNotBefore { get; }
        public DateTimeOffset RefreshTokensNotBefore { get; }
        public DateTimeOffset Created { get; }
        public HashSet<string>? ExternalIdentifiers { get; }
        public HashSet<IdentityAudit> Identities { get; }

        public Dictionary<string, SecurityGroupsAudit> SecurityGroups { get; }

        public UserAudit(User input)
        {
            Id = input.Id;
            Username = input.Username;
            DisplayName = input.DisplayName;
            EmailAddress = input.EmailAddress;
            IsActive = input.IsActive;
            IsService = input.IsService;
            IdentificationToken = input.IdentificationToken;
            AccessTokensNotBefore = input.AccessTokensNotBefore;
            RefreshTokensNotBefore = input.RefreshTokensNotBefore;
            Created = input.Created;
            ExternalIdentifiers = input.ExternalIdentifiers == null ? null : new HashSet<string>(input.ExternalIdentifiers);
            Identities = UserIdentitiesPropertyConverter.Audit(input.Identities);
            SecurityGroups = UserSecurityGroupsPropertyConverter.Audit(input.SecurityGroups);
        }
    }

    internal class UserEntityTypeConfiguration : IEntityTypeConfiguration<User>
    {
        /// <summary>
        /// DataVersion is a row version, so concurrent saves of the same user conflict. Owned
        /// collections use shadow long Id keys, with foreign key columns UserId,
        /// UserExternalProviderId and UserIdentityId.
        /// </summary>
        public void Configure(EntityTypeBuilder<User> builder)
        {
            builder.Property(u => u.DataVersion).IsRowVersion();

            builder.OwnsMany(u => u.SecurityGroups, securityGroupBuilder =>
            {
                securityGroupBuilder.WithOwner().HasForeignKey("UserId");
                securityGroupBuilder.Property<UserId>("UserId");
                securityGroupBuilder.Property<string>("Provider");
                securityGroupBuilder.Property<long>("Id");
                securityGroupBuilder.HasKey("Id");

                securityGroupBuilder.OwnsMany(g => g.GroupIds, groupBuilder =>
                {
                    groupBuilder.Property<long>("Id");
                    groupBuilder.Property(g => g.GroupId);
                    groupBuilder.HasKey("Id");
                    groupBuilder.WithOwner().HasForeignKey("UserExternalProviderId");
                });
            });

            builder.OwnsMany(u => u.Identities, identityBuilder =>
            {
                identityBuilder.WithOwner().HasForeignKey("UserId");
                identityBuilder.Property<UserId>("UserId");
                identityBuilder.Property<long>("Id");
                identityBuilder.HasKey("Id");

                identityBuilder.OwnsMany(i => i.IdentityClaims, claimBuilder =>
                {
                    claimBuilder.WithOwner().HasForeignKey("UserIdentityId");
                    claimBuilder.Property<long>("Id");
                    claimBuilder.Property(c => c.Key);
                    claimBuilder.Property(c => c.Value);
                    claimBuilder.Property(c => c.IsIdentifyingClaim);
                    claimBuilder.Property(c => c.IsServerSideOnly);
                    claimBuilder.HasKey("Id");
                });
            });

            // Sessions are configured as one-to-many from User, with no navigation property on
            // either side.
            builder.HasMany<UserSession>().WithOne();
        }
    }

    /// <summary>
    /// Export model. Unlike UserAudit, it carries PasswordHashed, LastModified and DataVersion so
    /// that Import can restore them.
    /// </summary>
    [IsExportModelFor(typeof(User))]
    public class UserExport
    {
        public UserId Id { get; set; }
        public string? Username { get; set; }
        public string? DisplayName { get; set; }
        public string? EmailAddress { get; set; }
        public EncodedPasswordHash? PasswordHashed { get; set; }
        public bool IsActive { get; set; }
        public bool IsService { get; set; }
        public Guid IdentificationToken { get; set; }
        public DateTimeOffset AccessTokensNotBefore { get; set; }
        public DateTimeOffset RefreshTokensNotBefore { get; set; }
        public DateTimeOffset Created { get; set; }
        public HashSet<IdentityExport> Identities { get; set; }

        public Dictionary<string, SecurityGroupsExport> SecurityGroups { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public byte[]? DataVersion { get; set; }

        /// <summary>
        /// Parameterless constructor used by Newtonsoft.Json when reading an export.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public UserExport()
        {
        }

        public UserExport(User input)
        {
            Id = input.Id;
            Username = input.Username;
            DisplayName = input.DisplayName;
            EmailAddress = input.EmailAddress;
            PasswordHashed = input.PasswordHashed;
            IsActive = input.IsActive;
            IsService = input.IsService;
            IdentificationToken = input.IdentificationToken;
            AccessTokensNotBefore = input.AccessTokensNotBefore;
            RefreshTokensNotBefore = input.RefreshTokensNotBefore;
            Created = input.Created;
            Identities = UserIdentitiesPropertyConverter.Export(input.Identities);
            SecurityGroups = UserSecurityGroupsPropertyConverter.Export(input.SecurityGroups);
            LastModified = input.LastModified;
            // Copies the row version bytes into a new array, or leaves the value null if there is
            // none.
            DataVersion = input.DataVersion?.ToArray();
        }
    }

    /// <summary>
    /// Maps the provider group set to a dictionary keyed by provider and back. Export and Audit
    /// throw if two entries share a provider. Import rebuilds each group id through
    /// SecurityGroup.Create.
    /// </summary>
    class UserSecurityGroupsPropertyConverter : IExportablePropertyConverter<IReadOnlySet<SecurityGroups>, Dictionary<string, SecurityGroupsExport>>,
                                                IAuditablePropertyConverter<IReadOnlySet<SecurityGroups>, Dictionary<string, SecurityGroupsAudit>>
    {
        public static IReadOnlySet<SecurityGroups> Import(Dictionary<string, SecurityGroupsExport> input)
        {
            return input.Select(g => new SecurityGroups(g.Key, g.Value.GroupIds.Select(x => SecurityGroup.Create(x)).ToList(), g.Value.LastUpdated))
                        .ToHashSet();
        }

        public static Dictionary<string, SecurityGroupsExport> Export(IReadOnlySet<SecurityGroups> input)
        {
            return input.ToDictionary(g => g.Provider, g => g.Export());
        }

        public static Dictionary<string, SecurityGroupsAudit> Audit(IReadOnlySet<SecurityGroups> input)
        {
            return input.ToDictionary(g => g.Provider, g => g.Audit());
        }
    }
}
