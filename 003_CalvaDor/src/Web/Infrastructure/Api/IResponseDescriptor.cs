/*
 * Returns a Type from a descriptor, identified as the responder type for that descriptor.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IResponseDescriptor
    {
        Type GetResponderType();
    }
}
