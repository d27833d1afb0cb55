/*
 * Handles NuGet pushes to the built-in feed through the shared push pipeline. The replace query
 * parameter decides whether an existing ID and version may be overwritten, and a successful push
 * is answered with 201 Created.
 */
using Nancy;
using NuGet.Packaging;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Packages;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.NuGet
{
    public class NuGetPackagePushAction : PackagePushActionBase<NuGetPackagePushAction>
    {
        public NuGetPackagePushAction(IOctopusRelationalTransaction transaction, IBuiltInPackageRepository builtInPackageRepository, IOctopusFileSystem fileSystem, IEventStore eventStore, IPackageEvaluator packageEvaluator, IPackageExtractor packageExtractor, ISpacePartition spacePartition) : base(transaction, builtInPackageRepository, fileSystem, eventStore, packageEvaluator, packageExtractor, spacePartition)
        {
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override bool AllowReplace
        {
            get
            {
                // A blank or absent parameter means no overwrite. Otherwise trailing '/' and '\'
                // are trimmed before parsing, so 'true/' reads as true, while any text other than
                // true or false makes bool.Parse throw.
                if (string.IsNullOrWhiteSpace(Request.Query.replace))
                    return false;

                return bool.Parse(((string)Request.Query.replace).TrimEnd('/', '\\'));
            }
        }

        protected override Response OnSuccess(IPackage package)
        {
            return HttpStatusCode.Created;
        }
    }
}
