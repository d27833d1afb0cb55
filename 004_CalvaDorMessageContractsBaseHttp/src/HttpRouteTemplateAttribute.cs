/*
 * Marker attribute carrying no data, which the compiler permits only on fields.
 */
using System;

namespace CalvaDor.MessageContracts.Base.HttpRoutes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HttpRouteTemplateAttribute : Attribute
    {
    }
}
