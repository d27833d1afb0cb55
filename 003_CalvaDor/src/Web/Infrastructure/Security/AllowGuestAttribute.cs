/*
 * Marker attribute on action methods that lets guest users call them.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Security
{
    [AttributeUsage(AttributeTargets.Method)]
    public class AllowGuestAttribute : Attribute
    {
    }
}
