/*
 * Represents a permission set with no restrictions across every partition. One unrestricted system
 * set and one unrestricted space set are built up front. Every space request gets that same space
 * set back, any role check passes, and a SHA-1 hash in Base64 summarises the user plus both sets.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Permissions.RestrictedPermissions
{
    public sealed class UnrestrictedAllPartitionsPermissionSet : IAllPartitionsPermissionSet
    {
        readonly UnrestrictedSystemPartitionPermissionSet allSystemPermissionSet;
        readonly UnrestrictedSpacePartitionPermissionSet allSpacePermissions;

        public UnrestrictedAllPartitionsPermissionSet(IPermissionScopes scopes)
        {
            allSystemPermissionSet = new UnrestrictedSystemPartitionPermissionSet();
            allSpacePermissions = new UnrestrictedSpacePartitionPermissionSet(scopes);
        }

        public string AuthorizationHash(string userId)
        {
            using var stream = new MemoryStream();
            using var writer = new StreamWriter(stream);
            using var algorithm = SHA1.Create();

            writer.Write(userId);
            writer.Write("all-spaces");
            allSpacePermissions.ContributeToAuthorizationHash(writer);
            writer.Write("system");
            allSystemPermissionSet.ContributeToAuthorizationHash(writer);

            // StreamWriter buffers its output, so the text must be flushed into the stream before
            // rewinding; ComputeHash then reads it from position zero.
            writer.Flush();
            stream.Position = 0;
            return Convert.ToBase64String(algorithm.ComputeHash(stream));
        }

        public ISpacePartitionPermissionSet LimitToSpace(SpaceId spaceId)
        {
            // The space id is not consulted, so every space shares one set.
            return allSpacePermissions;
        }

        public ISystemPartitionPermissionSet LimitToSystem()
        {
            return allSystemPermissionSet;
        }

        public bool IsInRole(string roleId)
        {
            return true;
        }
    }
}
