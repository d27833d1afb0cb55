/*
 * Accepts NuGet package pushes by PUT at a space-scoped route handled by NuGetPackagePushAction.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using CalvaDor.Web.Api.NuGet;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Infrastructure.Api;

    public class NuGetNancyModule : OctopusNancyModule
    {
        /// <summary>
        /// The empty ModulePath adds no prefix of this module's own in front of /nuget/packages.
        /// </summary>
        public override string ModulePath { get; } = string.Empty;

        public NuGetNancyModule()
            : base(RouteScoping.Space)
        {
            Put["/nuget/packages"] =
                _ => this.CustomAction<NuGetPackageResource, NuGetPackagePushAction>()
                    .WithDescription("Octopus allows NuGet.exe and compatible tools to push packages to this endpoint.");
        }
    }
}
