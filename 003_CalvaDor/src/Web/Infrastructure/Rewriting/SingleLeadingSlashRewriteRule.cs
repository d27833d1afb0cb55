/*
 * URL rewrite rule that collapses a run of leading slashes in the request path to one slash and
 * leaves other paths alone.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;

namespace CalvaDor.Web.Infrastructure.Rewriting
{
    public class SingleLeadingSlashRewriteRule : IRule
    {
        private const string Replacement = "/$1";

        private readonly Regex initialMatch = new("^/+(.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

        public void ApplyRule(RewriteContext context)
        {
            //This code removes all but one leading slash.
            var path = context.HttpContext.Request.Path;
            // Dropping the first character means only paths with two or more leading slashes
            // match: "//api" becomes "/api" and matches, while "/api" becomes "api" and returns
            // unchanged.
            var matchPath = path == PathString.Empty ? path.ToString() : path.ToString()[1..];
            var match = initialMatch.Match(matchPath);

            if (!match.Success) return;

            var result = match.Result(Replacement);

            var request = context.HttpContext.Request;
            if (string.IsNullOrEmpty(result))
                result = "/";
            request.Path = result[0] == '/'
                ? PathString.FromUriComponent(result)
                : PathString.FromUriComponent("/" + result);
        }
    }
}
