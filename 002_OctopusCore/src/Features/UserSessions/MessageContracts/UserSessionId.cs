/*
 * Strongly typed identifier for a user session, which passes the "UserSessions-" prefix to its
 * numeric tiny-type base.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.UserSessions.MessageContracts
{
    public class UserSessionId : PrefixedNumericStringTinyType, IIdTinyType
    {
        public UserSessionId(string value) : base(value, "UserSessions-") { }
    }
}
