/*
 * Handles a request to delete one or more packages from the built-in package repository. The
 * caller supplies either a single id parameter or a comma-separated ids query value, never both.
 * Each entry is parsed into a package ID and a version, looked up in the index and removed, and
 * each removal raises a Deleted event under the current space. Any entry that fails to parse or is
 * not indexed ends the request with a not-found response.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryDeleteAction : CustomActionResponder<PackageRepositoryDeleteAction>
    {
        private readonly IBuiltInPackageRepository builtInPackageRepository;
        private readonly ISpacePartition spacePartition;

        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the package");

        static readonly StatusCodeRegistration okResponse = RegisterResponse(Nancy.HttpStatusCode.OK);

        static readonly NotFoundRegistration notFoundResponse = RegisterNotFound();

        /// <summary>
        /// The two bad-request outcomes are for no input at all and for both inputs given together;
        /// ExecuteRegistered checks them in that order.
        /// </summary>
        static readonly BadRequestRegistration idMissingResponse = RegisterBadRequest("Please specify the package ID.");
        static readonly BadRequestRegistration onlyOneParameterResponse = RegisterBadRequest("Please specify only one of the id or packageIds parameters.");

        public PackageRepositoryDeleteAction(
            IBuiltInPackageRepository builtInPackageRepository,
            ISpacePartition spacePartition)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var singlePackageIdParamValue = idParameter.GetValue(this);
            // ids is read straight from the query string, not through a registered parameter, so
            // it is null when the caller leaves it out.
            var commaSeparatedPackageIdParamValue = (string)Request.Query.ids;

            // Empty and whitespace-only values count as missing for both inputs.
            if (string.IsNullOrWhiteSpace(singlePackageIdParamValue) && string.IsNullOrWhiteSpace(commaSeparatedPackageIdParamValue))
            {
                return idMissingResponse.Response();
            }

            List<string> packageFileNames;
            if (!string.IsNullOrWhiteSpace(commaSeparatedPackageIdParamValue))
            {
                if (!string.IsNullOrWhiteSpace(singlePackageIdParamValue))
                {
                    return onlyOneParameterResponse.Response();
                }
                // Empty segments are dropped, so "a,,b," yields two names; spaces around a name
                // are kept as they are.
                packageFileNames = commaSeparatedPackageIdParamValue.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else
            {
                // Only the single id passes through CorrectNancyDoubleDecoding; names from the
                // comma-separated list are used exactly as split.
                packageFileNames = new List<string> { this.CorrectNancyDoubleDecoding(singlePackageIdParamValue) };
            }

            // Note we have already verified that EITHER packageIdsInQuery OR packageId is present.
            foreach (var packageFileName in packageFileNames)
            {
                // A name that does not parse, or parses to a package that is not indexed, stops
                // the loop at once: packages earlier in the list stay removed and later ones are
                // left alone.
                if (!PackageHelper.ParseResourceVersion(packageFileName, out var packageId, out var version))
                    return notFoundResponse.Response();

                var package = builtInPackageRepository.GetIndexedPackage(packageId, version);
                if (package == null)
                    return notFoundResponse.Response();

                // The callback builds the audit event from the removed package p and tags it with
                // the space ID from spacePartition.
                builtInPackageRepository.RemovePackage(
                    package,
                    p =>
                        Event.Build(EventCategory.Deleted, spacePartition.GetSpaceId())
                            .Append("Package ")
                            .Append(p.PackageId)
                            .Append(" version ")
                            .Append(p.Version.ToString())
                            .Append(" was deleted from the built-in repository via the Packages API")
                            .Build());
            }

            // OK is reached only when every name in the list was found and removed.
            return okResponse.Response();
        }
    }
}
