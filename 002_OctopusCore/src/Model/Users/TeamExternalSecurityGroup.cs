namespace Octopus.Core.Model.Users;

/// <summary>
/// Represents an external security group ID stored for a specific Team.
/// If a user is authenticated from an external auth provider,
/// and the user's claimed groups contain this security group ID,
/// the team will manage their role assignments.
/// </summary>
public record TeamExternalSecurityGroup(string GroupId, string DisplayName, bool DisplayIdAndName);
