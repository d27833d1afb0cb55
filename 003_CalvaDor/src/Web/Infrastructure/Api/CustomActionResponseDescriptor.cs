/*
 * Describes a custom action endpoint by its responder type. A resource type is recorded only when
 * one is given, so null registers none.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class CustomActionResponseDescriptor<TActionResponder> : ResponseDescriptor
        where TActionResponder : CustomActionResponder<TActionResponder>
    {
        public CustomActionResponseDescriptor(Type resourceType)
            : base(typeof(TActionResponder))
        {
            if (resourceType != null)
                ResourceTypes.Add(resourceType);
        }
    }
}
