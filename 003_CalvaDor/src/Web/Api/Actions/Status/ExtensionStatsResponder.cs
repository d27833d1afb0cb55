/*
 * Returns the loaded extensions to callers with the AdministerSystem permission, as a JSON array
 * sorted by name. Each extension's data is mapped to an ExtensionsInfoResource through the shared
 * OK registration.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Extensibility;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class ExtensionStatsResponder : CustomActionResponder<ExtensionStatsResponder>
    {
        private readonly IExtensionInfoProvider provider;
        /// <summary>
        /// The OK response for this action is registered once per type, and ExecuteRegistered
        /// always returns through it.
        /// </summary>
        private static readonly OctopusJsonRegistration<IEnumerable<ExtensionsInfoResource>> resultRegistration = RegisterReturnedResponse<IEnumerable<ExtensionsInfoResource>>(HttpStatusCode.OK);

        public ExtensionStatsResponder(IExtensionInfoProvider provider)
        {
            this.provider = provider;
        }

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            // The Id is the name with each space turned into a hyphen, so "Foo Bar Baz" becomes
            // "Foo-Bar-Baz". Sorting on Name happens after this mapping, so the array comes out
            // alphabetical by display name.
            var result = provider.LoadedExtensionData.Select(i => new ExtensionsInfoResource
            {
                Id = i.Name.Replace(" ", "-"),
                Name = i.Name,
                AssemblyName = i.AssemblyName,
                Author = i.Author,
                Version = i.Version,
                IsCustom = i.IsCustom
            })
                .OrderBy(x => x.Name)
                .ToArray();

            return resultRegistration.ReturnOctopusJson(this, result);
        }
    }
}
