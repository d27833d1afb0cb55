/*
 * Delegate that records a responder by HTTP method and route, with a factory that defers creating
 * its descriptor.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public delegate void CaptureResponderDelegate(string method, string route, Func<IResponseDescriptor> operationFactory);
}
