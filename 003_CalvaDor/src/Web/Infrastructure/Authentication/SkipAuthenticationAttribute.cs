using System;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// When applied to an ActionResult, the Actions in this ActionResult will skip
    /// authentication entirely.
    /// See <see cref="AuthenticationFilter"/>
    /// 
    /// A <see cref="SkipAuthenticationAttribute"/> Action must have a HIGH level of
    /// testing, as it bypasses all authentication. We use this for Actions that are
    /// reachable before basic server setup is performed (i.e. the installation external Url and admin user are setup).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class SkipAuthenticationAttribute : Attribute
    {
    }
}
