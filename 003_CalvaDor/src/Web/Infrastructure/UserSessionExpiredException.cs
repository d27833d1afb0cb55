using System;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// The caller's sign-in session has ended; the API answers it as unauthorized, so the caller
    /// signs in again.
    /// </summary>
    public class UserSessionExpiredException : Exception
    {
        public UserSessionExpiredException(string message) : base(message)
        {
        }
    }
}
