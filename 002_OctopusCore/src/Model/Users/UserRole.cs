/*
 * Models a user role: a named, optionally deletable set of granted space and system permissions,
 * plus the fixed ids of the built-in roles. Permissions are held as small record wrappers in
 * read-only sets. The Change methods replace a whole set rather than edit it, and the Get methods
 * unwrap the records into fresh sets of Permission. Two converter classes turn those sets into
 * plain permission lists for export and audit, and back again on import, while Audit builds the
 * audit form of the role.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users
{
    [UniqueConstraint("UserRoleNameUnique", "A user role with this name already exists. Please choose a different name.", nameof(Name))]
    [Table(UserRoleEntityType.UserRole)]
    [GenerateIExportable]
    [GenerateIAuditable]
    [SplitQuery]
    public partial class UserRole : Aggregate, IDocument, ICanBeFullTableCached
    {
        /// <summary>
        /// Fixed ids of the built-in roles; these are raw strings, while the public constructor
        /// takes a UserRoleId.
        /// </summary>
        public const string SystemAdministratorRole = "userroles-systemadministrator";
        public const string SystemManagerRole = "userroles-systemmanager";
        public const string SpaceManagerRole = "userroles-spacemanager";
        public const string ProjectViewerRole = "userroles-projectviewer";
        public const string ProjectContributorRole = "userroles-projectcontributor";
        public const string ProjectLeadRole = "userroles-projectlead";
        public const string ProjectDeployerRole = "userroles-projectdeployer";
        public const string ProjectInitiatorRole = "userroles-projectinitiator";
        public const string EnvironmentViewerRole = "userroles-environmentviewer";
        public const string EnvironmentManagerRole = "userroles-environmentmanager";
        public const string PackagePublisherRole = "userroles-packagepublisher";
        public const string TenantManagerRole = "userroles-tenantmanager";
        public const string InsightsReportManagerRole = "userroles-insightsreportmanager";

        /// <summary>
        /// Lists each of the thirteen role id constants above once; a new constant is not included
        /// unless it is added here too.
        /// </summary>
        public static readonly string[] AllBuiltInRoles = new[] { SystemAdministratorRole, SystemManagerRole, SpaceManagerRole, ProjectViewerRole, ProjectContributorRole, ProjectLeadRole, ProjectDeployerRole, ProjectInitiatorRole, EnvironmentViewerRole, EnvironmentManagerRole, PackagePublisherRole, TenantManagerRole, InsightsReportManagerRole };

        /// <summary>
        /// Takes the id as a plain string and starts with no permissions; being protected, it is
        /// reachable only from this class and derived types.
        /// </summary>
        protected UserRole(string id, string name, string description, bool canBeDeleted)
        {
            Id = id;
            Name = name;
            Description = description;
            CanBeDeleted = canBeDeleted;
            GrantedSpacePermissions = new HashSet<UserRoleSpacePermission>();
            GrantedSystemPermissions = new HashSet<UserRoleSystemPermission>();
        }
        public UserRole(
            UserRoleId id,
            string name,
            string? description = null,
            bool? canBeDeleted = null,
            IEnumerable<Permission>? spacePermissions = null,
            IEnumerable<Permission>? systemPermissions = null)
        {
            Id = id.Value;
            Name = name;
            Description = description;
            // Omitted values default to a deletable role with empty permission sets. Wrapping in
            // records and collecting into a set drops permissions that compare equal; e.g. [A, A]
            // becomes one entry.
            CanBeDeleted = canBeDeleted ?? true;
            GrantedSpacePermissions = (spacePermissions ?? Array.Empty<Permission>()).Select(p => new UserRoleSpacePermission(p)).ToHashSet();
            GrantedSystemPermissions = (systemPermissions ?? Array.Empty<Permission>()).Select(p => new UserRoleSystemPermission(p)).ToHashSet();
        }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string? Description { get; private set; }
        public bool CanBeDeleted { get; private set; }
        
        [ExportableProperty(ConverterType = typeof(UserRoleSpacePermissionConverter))]
        [AuditableProperty(ConverterType = typeof(UserRoleSpacePermissionConverter))]
        public IReadOnlySet<UserRoleSpacePermission> GrantedSpacePermissions { get; private set; }
        
        [ExportableProperty(ConverterType = typeof(UserRoleSystemPermissionConverter))]
        [AuditableProperty(ConverterType = typeof(UserRoleSystemPermissionConverter))]
        public IReadOnlySet<UserRoleSystemPermission> GrantedSystemPermissions { get; private set; }

        /// <summary>
        /// Checks run in order: null or empty first, then the reserved word "all" in any letter
        /// case, then length. So "ALL" fails as invalid and a 201-character name fails as too long.
        /// The constructors assign Name without these checks.
        /// </summary>
        [MemberNotNull(nameof(Name))]
        public void ChangeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new DomainException("name must not be null or empty.");
            }

            if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException("Invalid name.");
            }

            if (name.Length > 200)
            {
                throw new DomainException($"Name is too long. Maximum length is {200} characters.");
            }

            Name = name;
        }

        public void ChangeDescription(string? description)
        {
            // Unlike ChangeName, null is not rejected here; it is passed to the helper, with 10240
            // as the length limit.
            Description = description.TrimAndVerifyLengthLessThan(10240);
        }

        public void ChangeCanBeDeleted(bool canBeDeleted)
        {
            CanBeDeleted = canBeDeleted;
        }

        public void ChangeSpacePermissions(IEnumerable<Permission> permissions)
        {
            // Replaces the whole set, so permissions not in the argument are removed, and
            // duplicates collapse through record equality.
            GrantedSpacePermissions = permissions.Select(p => new UserRoleSpacePermission(p)).ToHashSet();
        }
        
        public void ChangeSystemPermissions(IEnumerable<Permission> permissions)
        {
            GrantedSystemPermissions = permissions.Select(p => new UserRoleSystemPermission(p)).ToHashSet();
        }

        /// <summary>
        /// Returns a new set on each call, so changing it leaves the role's granted permissions
        /// untouched.
        /// </summary>
        public IReadOnlySet<Permission> GetSpacePermissions()
        {
            return GrantedSpacePermissions.Select(p => p.Permission).ToHashSet();
        }
        
        public IReadOnlySet<Permission> GetSystemPermissions()
        {
            return GrantedSystemPermissions.Select(p => p.Permission).ToHashSet();
        }

        public UserRoleAudit Audit()
        {
            return new(this);
        }
    }
    
    /// <summary>
    /// Record wrappers give each permission value equality, so sets of them hold one entry per
    /// distinct permission.
    /// </summary>
    [Table(UserRoleSpacePermissionEntityType.UserRoleSpacePermission)]
    public record UserRoleSpacePermission(Permission Permission) { }

    [Table(UserRoleSystemPermissionEntityType.UserRoleSystemPermission)]
    public record UserRoleSystemPermission(Permission Permission) { }
    
    /// <summary>
    /// Import wraps each listed permission and collapses repeats into a set; Export and Audit
    /// unwrap it to a list in the set's enumeration order.
    /// </summary>
    public class UserRoleSpacePermissionConverter : IExportablePropertyConverter<IReadOnlySet<UserRoleSpacePermission>, List<Permission>>, IAuditablePropertyConverter<IReadOnlySet<UserRoleSpacePermission>, List<Permission>>
    {
        public static IReadOnlySet<UserRoleSpacePermission> Import(List<Permission> input)
        {
            return input.Select(p => new UserRoleSpacePermission(p)).ToHashSet();
        }
        
        public static List<Permission> Export(IReadOnlySet<UserRoleSpacePermission> input)
        {
            return input.Select(p => p.Permission).ToList();
        }

        public static List<Permission> Audit(IReadOnlySet<UserRoleSpacePermission> input)
        {
            return input.Select(p => p.Permission).ToList();
        }
    }
    
    /// <summary>
    /// Applies the same conversion as the space converter, to system permissions.
    /// </summary>
    public class UserRoleSystemPermissionConverter : IExportablePropertyConverter<IReadOnlySet<UserRoleSystemPermission>, List<Permission>>, IAuditablePropertyConverter<IReadOnlySet<UserRoleSystemPermission>, List<Permission>>
    {
        public static IReadOnlySet<UserRoleSystemPermission> Import(List<Permission> input)
        {
            return input.Select(p => new UserRoleSystemPermission(p)).ToHashSet();
        }
        
        public static List<Permission> Export(IReadOnlySet<UserRoleSystemPermission> input)
        {
            return input.Select(p => p.Permission).ToList();
        }

        public static List<Permission> Audit(IReadOnlySet<UserRoleSystemPermission> input)
        {
            return input.Select(p => p.Permission).ToList();
        }
    }
}
