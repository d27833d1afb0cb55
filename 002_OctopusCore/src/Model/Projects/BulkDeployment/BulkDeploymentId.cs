/*
 * Typed id for bulk deployments, built on a prefixed numeric string with prefix
 * "BulkDeployments-", plus a string extension that maps null to null.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects.BulkDeployment
{
    public class BulkDeploymentId: PrefixedNumericStringTinyType, IIdTinyType
    {
        public BulkDeploymentId(string value)
            : base(value, "BulkDeployments-")
        {
        }
    }
    
    public static class BulkDeploymentIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))] 
        public static BulkDeploymentId? ToBulkDeploymentId(this string? value) => value == null ? null : new BulkDeploymentId(value);
    }
}
