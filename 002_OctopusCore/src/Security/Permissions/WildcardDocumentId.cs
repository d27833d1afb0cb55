/*
 * String constants for wildcard document IDs. Each "Any" value joins a prefix and "-*", so
 * AnyProject is "projects-*".
 */
namespace Octopus.Core.Security.Permissions
{
    public static class WildcardDocumentId
    {
        public const string Identifier = "*";
        private const string WildcardSuffix = "-*";
        public const string AnyEnvironment = "environments" + WildcardSuffix;
        public const string AnyProject = "projects" + WildcardSuffix;
        public const string AnyProjectGroup = "projectgroups" + WildcardSuffix;
        public const string AnyTenant = "tenants" + WildcardSuffix;
        /// <summary>
        /// Does not use the wildcard suffix: it spells out the tenants prefix followed by "None".
        /// </summary>
        public const string NoTenant = "tenants-None";
    }
}
