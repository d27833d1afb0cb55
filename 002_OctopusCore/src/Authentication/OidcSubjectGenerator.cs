using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace Octopus.Core.Authentication
{
    public class OidcSubjectGenerator : IOidcSubjectGenerator
    {
        /// <summary>
        /// Defaults are used when no requested key is allowed; allowed keys limit what a caller may
        /// ask for.
        /// </summary>
        internal static readonly SubjectKeyConfig Execution = new(
            DefaultKeys: [SpaceKey, ProjectKey, EnvironmentKey, TenantKey],
            AllowedKeys: [
                SpaceKey,
                ProjectKey,
                ProjectGroupKey,
                EnvironmentKey,
                TenantKey,
                AccountKey,
                RunbookKey,
                ExecutionTypeKey
            ]);

        internal static readonly SubjectKeyConfig HealthCheck = new(
            DefaultKeys: [SpaceKey, AccountKey, TargetKey],
            AllowedKeys: [SpaceKey, AccountKey, TargetKey, ExecutionTypeKey]);

        internal static readonly SubjectKeyConfig AccountTest = new(
            DefaultKeys: [SpaceKey, AccountKey],
            AllowedKeys: [SpaceKey, AccountKey, ExecutionTypeKey]);

        internal static readonly SubjectKeyConfig Smtp = new(
            DefaultKeys: [SmtpKey],
            AllowedKeys: [SmtpKey]);

        internal static readonly SubjectKeyConfig Feed = new(
            DefaultKeys: [SpaceKey, FeedKey],
            AllowedKeys: [SpaceKey, FeedKey]);

        public const string SpaceKey = "space";
        public const string TargetKey = "target";
        public const string ProjectKey = "project";
        public const string ProjectGroupKey = "project-group";
        public const string EnvironmentKey = "environment";
        public const string TenantKey = "tenant";
        public const string AccountKey = "account";
        public const string RunbookKey = "runbook";
        public const string ExecutionTypeKey = "type";
        public const string SmtpKey = "smtp";
        public const string FeedKey = "feed";

        // This is purposefully a string and not using Path.DirectorySeparatorChar to ensure
        // an OS-independent separator needed as this builds a definition used in both the server
        // and the clients it integrates with.
        const string Separator = ":";

        /// <summary>
        /// Parts are always emitted in the fixed order below, whatever order the keys were
        /// requested in. For example, requesting environment and space gives
        /// "space:a:environment:b".
        /// </summary>
        public string Generate(OpenIdConnectContext context)
        {
            var requestedKeys = GetKeys(context);
            var result = new List<string>()
            {
                BuildContextMaybe(requestedKeys, SpaceKey, context),
                BuildContextMaybe(requestedKeys, ProjectKey, context),
                BuildContextMaybe(requestedKeys, ProjectGroupKey, context),
                BuildContextMaybe(requestedKeys, RunbookKey, context),
                BuildContextMaybe(requestedKeys, TenantKey, context),
                BuildContextMaybe(requestedKeys, EnvironmentKey, context),
                BuildContextMaybe(requestedKeys, TargetKey, context),
                BuildContextMaybe(requestedKeys, AccountKey, context),
                BuildContextMaybe(requestedKeys, ExecutionTypeKey, context),
                BuildContextMaybe(requestedKeys, SmtpKey, context),
                BuildContextMaybe(requestedKeys, FeedKey, context)
            };

            // Keys that produce nothing are dropped so the subject has no empty segments between
            // separators.
            return string.Join(Separator, result.Where(p => !string.IsNullOrEmpty(p)));
        }

        HashSet<string> GetKeys(OpenIdConnectContext context)
        {
            // Null or empty requests fall back to the context defaults.
            if (context.RequestedSubjectKeys is null || !context.RequestedSubjectKeys.Any())
                return context.DefaultSubjectKeys.ToHashSet();

            // Use default if none of the passed in keys are supported
            var requestedKeys = context.RequestedSubjectKeys.Where(k => context.AllowedSubjectKeys.Contains(k)).ToList();
            if (!requestedKeys.Any())
                return context.DefaultSubjectKeys.ToHashSet();

            // A HashSet removes duplicate requested keys, so each part appears at most once.
            return requestedKeys.ToHashSet();
        }

        string BuildContextMaybe(HashSet<string> requestedKeys, string key, OpenIdConnectContext context)
        {
            // Keys that were not requested add nothing to the subject.
            if (!requestedKeys.Contains(key))
                return string.Empty;

            // Design decision: Do not support requested keys to default to a different subject format.
            // For example, even though `account:` is supported in a `feed` context, we can't support it
            // as the feed doesn't have the required information to format it. We could achieve this by
            // a separate type of context based on `requestedKeys` but that additional complexity is
            // not required at the moment.

            switch (key)
            {
                case SpaceKey:
                    // A missing space is reported, but formatting still goes ahead and gives
                    // "space:" with no value.
                    CheckForNull(context.Space, key);
                    return FormatKey(key, context.Space?.Slug.Value);

                case TargetKey:
                    //Health checks can be run at the space level, with no machine part, in which case there is no target context
                    if (context.DeploymentTarget is null)
                        return string.Empty;
                    return GetSlugValue(key, context.DeploymentTarget);

                case ProjectKey:
                    // Space -> Project -> { account:X, type:PTR }
                    return GetSlugValue(key, context.Project);

                case ProjectGroupKey:
                    return GetSlugValue(key, context.ProjectGroup);

                case EnvironmentKey:
                    return GetSlugValue(key, context.Environment);

                case TenantKey:
                    // A deployment without a tenant leaves the tenant part out instead of
                    // reporting it.
                    if (context.Tenant is null)
                        return string.Empty;
                    return FormatKey(key, context.Tenant?.Slug);

                case AccountKey:
                    // Only account contexts carry an account; in other contexts the key adds
                    // nothing, even if it is allowed.
                    if (context is AccountOpenIdConnectContext acctOidcContext)
                        return GetSlugValue(key, acctOidcContext.Account);

                    return string.Empty;

                case RunbookKey:
                    // Space -> Project -> Runbook { account:X, type: Runbook, runbook:Z }
                    CheckForNull(context.TypeOfExecution, key);
                    // Outside runbook executions the runbook part is left out even when it was
                    // requested.
                    return context.TypeOfExecution == ExecutionType.Runbook ? GetSlugValue(key, context.Runbook) : string.Empty;

                case ExecutionTypeKey:
                    // Should not be null as we strive for everything to have a type
                    return FormatKey(key, context.ContextType);

                case SmtpKey:
                    // same as in SmtpManager.SubjectConstructor. Can't reference here as it is an extension.
                    return SmtpKey;

                case FeedKey:
                    // Space -> Feed -> { account:X, type:Feed }
                    if (context is FeedOpenIdConnectContext feedOidcContext)
                        return GetSlugValue(key, feedOidcContext.Feed);
                    return string.Empty;

                default:
                    // Reached only if a key in a SubjectKeyConfig has no case here; every new key
                    // needs a case added.
                    ThisShouldNeverHappen.Since("September 12th 2023").But($"Requested subject key, '{key}', with missing formatter");
                    return string.Empty;
            }
        }

        string GetSlugValue(string key, IHaveSlug? sluggedValue)
        {
            CheckForNull(sluggedValue, key);
            return FormatKey(key, sluggedValue?.Slug);
        }

        static string FormatKey(string key, string? value)
        {
            // A null value still yields "key:" with nothing after the separator.
            return $"{key}{Separator}{value}";
        }

        void CheckForNull(object? o, string key)
        {
            if (o is null)
                ThisShouldNeverHappen.Since("September 12th 2023").But($"Resource not available for subject key '{key}'");
        }

        public record SubjectKeyConfig(string[] DefaultKeys, string[] AllowedKeys);
    }
}
