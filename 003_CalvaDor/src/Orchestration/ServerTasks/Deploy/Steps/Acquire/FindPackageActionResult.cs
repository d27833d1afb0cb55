/*
 * Interprets the service messages of a find-package action result. The constructor checks once
 * whether any message is named calamari-found-package. It then maps every foundPackage message to
 * a FoundPackage and drops those that give no id. CalamariFoundPackage also requires the result to
 * be successful, so a failed action always reports false.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class FindPackageActionResult
    {
        private readonly IActionHandlerResult result;
        private readonly bool calamariFoundPackage;

        public FindPackageActionResult(IActionHandlerResult result)
        {
            this.result = result;
            // Names are compared with ordinal equality, so a message name that differs only in
            // case is not counted.
            calamariFoundPackage = result.ServiceMessages.Any(x => x.Name.Equals("calamari-found-package"));

            FoundPackages = result.ServiceMessages
                .Where(x => x.Name.Equals("foundPackage"))
                .Select(MapToFoundPackage)
                .WhereNotNull()
                .ToList();
        }

        public IReadOnlyList<FoundPackage> FoundPackages { get; }
        /// <summary>
        /// True if found was successful and package was discovered in package discovery phase in Calamari.
        /// False if server was able to find the package.
        /// </summary>
        public bool CalamariFoundPackage => result.WasSuccessful && calamariFoundPackage;

        /// <summary>
        /// Only the id is required. Version, format, hash, remote path and extension are passed on
        /// even when absent. The constructor takes remotePath before hash, the reverse of the order
        /// they are read.
        /// </summary>
        static FoundPackage? MapToFoundPackage(ServiceMessage serviceMessage)
        {
            var packageId = serviceMessage.GetValue("id");
            var version = serviceMessage.GetValue("version");
            var versionFormat = serviceMessage.GetValue("versionFormat");
            var hash = serviceMessage.GetValue("hash");
            var remotePath = serviceMessage.GetValue("remotePath");
            var fileExtension = serviceMessage.GetValue("fileExtension");
            if (packageId == null)
                return null;

            return new FoundPackage(packageId, version, versionFormat, remotePath, hash, fileExtension);
        }
    }
}
