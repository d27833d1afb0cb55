/*
 * Carries the outcome of an access check: either allowed, or vetoed with a reason and optional
 * help. Only the factories build instances, so a veto from Veto always has a reason while Allow
 * has none. The extension methods combine results with short-circuiting and keep the first result
 * that decides the outcome.
 */
using System;
using Octopus.Core.Resources;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Permissions
{
    public class RestrictionResult
    {
        RestrictionResult(bool isVetoed)
        {
            IsVetoed = isVetoed;
        }

        RestrictionResult(string reason, string? help)
        {
            Reason = reason;
            Help = help;
            IsVetoed = true;
        }

        public bool IsVetoed { get; }

        public bool IsAllowed => !IsVetoed;

        public string? Reason { get; }

        public string? Help { get; }

        /// <summary>
        /// Builds the reason from the permission's enum text.
        /// </summary>
        public static RestrictionResult Veto(Permission permission, string? help = null) => Veto($"Missing permission: {permission}", help);

        public static RestrictionResult Veto(string reason, string? help = null) => new RestrictionResult(reason, help);

        public static RestrictionResult Allow() => new RestrictionResult(isVetoed: false);
    }

    public static class RestrictionResultExtensionMethods
    {
        public static RestrictionResult And(this RestrictionResult result, RestrictionResult otherRestrictionResult)
        {
            return result.And(() => otherRestrictionResult);
        }

        public static RestrictionResult And(this RestrictionResult result, Func<RestrictionResult> otherRestrictionResultFactory)
        {
            // The factory runs only when the first result allows; a veto is returned unchanged, so
            // the earliest veto's reason wins.
            return result.IsVetoed ? result : otherRestrictionResultFactory();
        }

        public static RestrictionResult AnyAreAllowed(this IEnumerable<RestrictionResult> results)
        {
            var resultArray = results.ToArray();
            // Returns the first allowed result, otherwise the first veto; an empty sequence makes
            // First throw.
            return resultArray.FirstOrDefault(r => r.IsAllowed) ?? resultArray.First();
        }

        public static RestrictionResult Or(this RestrictionResult result, RestrictionResult otherRestrictionResult)
        {
            return result.Or(() => otherRestrictionResult);
        }

        public static RestrictionResult Or(this RestrictionResult result, Func<RestrictionResult> otherRestrictionResult)
        {
            // The mirror of And: the alternative is evaluated only when this result is vetoed.
            return result.IsAllowed ? result : otherRestrictionResult();
        }
    }
}
