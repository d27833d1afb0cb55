/*
 * Descriptor for endpoints that are not implemented: its responder always answers 400 Bad Request
 * with a fixed message and demands no action-level permission.
 */
using Nancy;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class NotSupportedResponseDescriptor : ResponseDescriptor
    {
        public NotSupportedResponseDescriptor() : base(typeof(Responder))
        {
        }

        public class Responder : Responder<NotSupportedResponseDescriptor>
        {
            protected override Permission ActionLevelPermission => Permission.None;

            protected override Response Execute()
            {
                return ErrorResponse.FromMessage(HttpStatusCode.BadRequest,
                    "This operation is not yet supported on this Octopus Deploy server.");
            }
        }
    }
}
