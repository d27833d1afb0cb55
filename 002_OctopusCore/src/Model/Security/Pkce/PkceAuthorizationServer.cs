/*
 * String-valued authorization server id; only this assembly can construct one, and GitHub returns
 * a new instance per read.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Security.Pkce
{
    public class PkceAuthorizationServer : CaseInsensitiveStringTinyType
    {
        internal PkceAuthorizationServer(string value) : base(value)
        {
        }

        public static PkceAuthorizationServer GitHub => new PkceAuthorizationServer("GitHub");
    }
}
