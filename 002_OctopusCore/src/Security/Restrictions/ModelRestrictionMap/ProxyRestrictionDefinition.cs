/*
 * Maps view, edit, create and delete on proxies to the matching Proxy permissions within a space.
 * NotScoped means a grant is not narrowed by project, environment or tenant, so a permission held
 * anywhere in the space covers every proxy.
 */
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Serilog;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ProxyRestrictionDefinition : SpaceDocumentRestrictionDefinition<Proxy, string>
    {
        public ProxyRestrictionDefinition()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Proxy, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                convention => convention
                    .View(Permission.ProxyView)
                    .Edit(Permission.ProxyEdit)
                    .Create(Permission.ProxyCreate)
                    .Delete(Permission.ProxyDelete),

                scoping => scoping.NotScoped());
        }
    }
}
