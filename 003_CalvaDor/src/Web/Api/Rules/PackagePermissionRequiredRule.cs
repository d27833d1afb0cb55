using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Versioning;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// Authorizes package operations by the projects whose deployment processes reference the
    /// package, since packages themselves carry no project scope.
    /// </summary>
    public class PackagePermissionRequiredRule : IAuthorizationRule
    {
        readonly Permission permission;
        private readonly bool onlyRequirePermissionForOneProject;

        public PackagePermissionRequiredRule(Permission permission, bool onlyRequirePermissionForOneProject = false)
        {
            this.permission = permission;
            this.onlyRequirePermissionForOneProject = onlyRequirePermissionForOneProject;
        }

        public IRelationalTransaction Transaction { get; set; }

        public string Description => $@"The user must have the `{permission}` permission covering projects that use the package.";

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // Determine which package we're working with - it may be a packageId parameter
            // or it may be a packageId or set of ids as a query param. Either one could
            // already have a version number baked in or may need the AppSpec logic to split them.
            var packageIdParam = (string) context.Parameters.id;
            var packageQueryString = (string) context.Request.Query.ids;

            // We know that the operations that we are doing this rule is checking of involve querying of projects,
            // and we need Projects-`*` if we want to be able to query them.
            // Note that this wont allow saving of any packages unless the user also has Projects-`*`, which
            // isn't sufficent as they might only have Projects-123 and we want to allow them to save package specs
            // that might be used by those projects.
            OctopusPrincipal.Current.VerifyAuthorizedFor(permission, "projects-*");

            // At this point we have projects-*, so we are fine, move along.
            if (!OctopusPrincipal.Current.GetRestrictions(permission).Any()) return;

            // Combines the route id with the comma-separated query ids; blanks are dropped before
            // and after parsing, and a version suffix is stripped so "Acme.Web.1.0.0" and
            // "Acme.Web" collapse to one id.
            var packageIds = new[] {packageIdParam}
                .Concat((packageQueryString ?? "").Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
                .NotNullOrWhiteSpace()
                .Select(s =>
                {
                    string packageId;
                    SemanticVersion version;
                    PackageHelper.ParseResourceVersion(s, out packageId, out version);
                    return packageId;
                })
                .NotNullOrWhiteSpace()
                .Distinct();

            foreach (var packageId in packageIds)
            {
                // Load all the DeploymentProcesses, and select the project ids (owner ids) that use this package. We can then
                // check if the user has write permission for any of those projects.
                var usingProjects = Transaction.Query<DeploymentProcess>()
                    .Where("[IsFrozen] = 0")
                    .ToList()
                    .Where(p => UsesPackage(p, packageId))
                    .Select(p => p.OwnerId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // A package used by no unfrozen process needs no further check beyond the
                // projects-* verification above.
                if (usingProjects.Any())
                {
                    if (onlyRequirePermissionForOneProject)
                    {
                        MustAuthorizeForOneProject(usingProjects);
                    }
                    else
                    {
                        MustAuthorizeForAllProjects(usingProjects);
                    }
                }
            }
        }

        /// <summary>
        /// Passes if any one project authorizes; otherwise denies using the help text from the last
        /// project checked, which is null only if the list was empty.
        /// </summary>
        void MustAuthorizeForOneProject(IEnumerable<string> usingProjects)
        {
            Extensibility.Authentication.HostServices.AuthorizationResult authorizationResult = null;
            foreach (var projectScope in usingProjects)
            {
                authorizationResult = OctopusPrincipal.Current.CheckAuthorizedFor(permission, projectScope);
                if (authorizationResult.IsAuthorized)
                { 
                    return;
                }
            }
            OctopusPrincipal.Current.NotAllowed(permission, authorizationResult?.HelpText);
        }

        /// <summary>
        /// Each project is verified in turn, so the first unauthorized project stops the request.
        /// </summary>
        void MustAuthorizeForAllProjects(IEnumerable<string> usingProjects)
        {
            foreach (var projectScope in usingProjects)
            {
                OctopusPrincipal.Current.VerifyAuthorizedFor(permission, projectScope);
            }
        }

        /// <summary>
        /// Matches only the step action's PackageId property, ignoring case; actions with a missing
        /// or blank package id never match.
        /// </summary>
        bool UsesPackage(DeploymentProcess deploymentProcess, string packageId)
        {
            return deploymentProcess.Steps.Any(s =>
                s.Actions.Any(a =>
                {
                    PropertyValue value;
                    return a.Properties.TryGetValue(SpecialVariables.Action.Package.PackageId, out value) &&
                           value != null &&
                           !string.IsNullOrWhiteSpace(value.Value) &&
                           value.Value.Equals(packageId, StringComparison.OrdinalIgnoreCase);
                }));
        }
    }
}
