/*
 * Marks action methods whose generated operation should show no request body.
 */
using System;

namespace CalvaDor.Web.Swagger
{
    [AttributeUsage(AttributeTargets.Method)]
    public class NoBodyAttribute : Attribute
    {
    }
}
