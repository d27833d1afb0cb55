/*
 * Serializable export model for UserRole, tagged by IsExportModelFor; it copies the role's fields,
 * including LastModified and DataVersion, and converts both permission collections with the
 * converters' Export methods.
 */
using Newtonsoft.Json;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model.Users;

[IsExportModelFor(typeof(UserRole))]
public class UserRoleExport
{
    /// <summary>
    /// Newtonsoft.Json calls this empty constructor when deserializing and then fills the public
    /// setters; until that happens, the lists and strings stay null.
    /// </summary>
    [JsonConstructor]
    public UserRoleExport()
    {
    }

    public UserRoleExport(UserRole input)
    {
        Id = input.Id;
        Name = input.Name;
        Description = input.Description;
        CanBeDeleted = input.CanBeDeleted;
        GrantedSpacePermissions = UserRoleSpacePermissionConverter.Export(input.GrantedSpacePermissions);
        GrantedSystemPermissions = UserRoleSystemPermissionConverter.Export(input.GrantedSystemPermissions);
        LastModified = input.LastModified;
        // The ?. operator keeps a null DataVersion as null instead of throwing.
        DataVersion = input.DataVersion?.ToArray();
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<Permission> GrantedSpacePermissions { get; set; }
    public List<Permission> GrantedSystemPermissions { get; set; }
    public bool CanBeDeleted { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public byte[] DataVersion { get; set; }
}
