/*
 * Gives Proxy documents the four permissions ProxyView, ProxyEdit, ProxyCreate and ProxyDelete,
 * with no scope property attached.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ProxyRestriction : DocumentRestrictions<Proxy>
    {
        public ProxyRestriction()
        {
            AddScopedRestriction(Permission.ProxyView, Permission.ProxyEdit, Permission.ProxyCreate, Permission.ProxyDelete);
        }
    }
}
