/*
 * Hashes a manifest value by putting the salt in front of it, taking SHA-256 of the UTF-8 bytes
 * and returning the hash as Base64.
 */
using System.Security.Cryptography;
using System.Text;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public static class ManifestValueHash
{
    public static string HashValue(HashSalt salt, string value)
    {
        var saltedValue = salt.Value + value;

        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(saltedValue)));
    }

    /// <summary>
    /// A null tenant interpolates as empty, so project p, environment e and no tenant give the salt
    /// "p/e/".
    /// </summary>
    public static HashSalt GenerateSalt(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId) => new($"{projectId.Value}/{environmentId.Value}/{tenantId}");
}
