using System;

namespace CalvaDor.Web;

public static class RequestExtensions
{
    static readonly string[] MutatingVerbs = ["POST", "PUT", "PATCH", "DELETE"];

    /// <summary>
    /// Case-sensitive match: "post" is not treated as mutating.
    /// </summary>
    public static bool IsMutatingRequest(this string method) => MutatingVerbs.Contains(method);
}
