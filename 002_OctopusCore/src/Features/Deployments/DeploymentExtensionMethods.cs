/*
 * Adds a helper on Deployment that returns the trailing parenthesised part of its name.
 */
using System;
using System.Collections.Immutable;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Variables;
using CalvaDor.MessageContracts.Features.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Deployments
{
    public static class DeploymentExtensionMethods
    {
        public static string ExtractIterationFromName(this Deployment deployment)
        {
            // Uses the last '(' so a name like "Deploy (a) (2)" yields "(2)"; the result keeps the
            // parenthesis and everything after it, and is null when the name has no '('.
            var start = deployment.Name.LastIndexOf('(');

            if (start != -1)
            {
                var name = deployment.Name;
                return name.Substring(start, name.Length - start);
            }
            return null;
        }
    }
}
