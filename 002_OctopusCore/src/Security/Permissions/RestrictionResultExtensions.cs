/*
 * Combines two restriction results where a vetoed first result is returned unchanged, otherwise
 * the second replaces it. The factory overload calls the second check only when the first is not
 * vetoed.
 */
using System;

namespace Octopus.Core.Security.Permissions
{
    public static class RestrictionResultExtensions
    {
        public static RestrictionResult Combine(this RestrictionResult result, RestrictionResult otherRestrictionResult)
        {
            return result.Combine(() => otherRestrictionResult);
        }

        public static RestrictionResult Combine(this RestrictionResult result, Func<RestrictionResult> otherRestrictionResultFactory)
        {
            if (result.IsVetoed) return result;

            return otherRestrictionResultFactory();
        }
    }
}
