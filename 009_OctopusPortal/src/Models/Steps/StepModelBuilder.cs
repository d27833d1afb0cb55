/*
 * Turns a stored step into a view model for display, resolving its feed and summarising which
 * machines in which environments it targets. CreateFrom accepts only package steps and hands them
 * to CreateFromPackage, which looks up the feed by id and builds the feed model and the
 * destination summaries from the lists the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models.Steps
{
    public class StepModelBuilder
    {
        public StepModel CreateFrom(Step step, IList<Feed> feeds, IList<DeploymentEnvironment> environments)
        {
            var packageStep = step as PackageStep;

            if (packageStep != null)
                return CreateFromPackage(packageStep, feeds, environments);

            // Any step that is not a PackageStep ends here, so callers get a NotSupportedException
            // for every other step type.
            throw new NotSupportedException(string.Format("The package step type: {0} is not supported", step.GetType().Name));
        }

        StepModel CreateFromPackage(PackageStep packageStep, IEnumerable<Feed> feeds, IEnumerable<DeploymentEnvironment> environments)
        {
            // A feed id with no match falls back to Feed.Deleted, so the step model still builds
            // when its feed has been removed.
            var feed = feeds.FirstOrDefault(f => f.Id == packageStep.FeedId) ?? Feed.Deleted;

            return new PackageStepModel {
                Id = packageStep.Id,
                Description = packageStep.Description,
                NuGetPackageId = packageStep.NuGetPackageId,
                NuGetPackageVersion = packageStep.NuGetPackageVersion,
                Feed = new FeedModelBuilder().CreateFrom(feed),
                DestinationSummaries = SummarizeDestinations(environments, packageStep.DestinationMachines)
            };
        }

        static string[] SummarizeDestinations(IEnumerable<DeploymentEnvironment> environments, IEnumerable<MachineReference> destinationMachines)
        {
            // Destination machines are grouped by environment id. A group is dropped if its
            // environment is not in the list, or if none of its machine ids still exist in that
            // environment. The remaining groups are ordered by the environment's SortOrder.
            var machinesByEnvironment =
               from machine in destinationMachines
               group machine by machine.EnvironmentId into g
               let environment = environments.FirstOrDefault(e => e.Id == g.Key)
               where environment != null
               let name = environment.Name
               let machines = environment.Machines.Where(m2 => g.Any(m => m.MachineId == m2.Id)).ToList()
               where machines.Count > 0
               orderby environment.SortOrder
               select new { Environment = name, Machines = machines };

            // An environment named Production with two matching machines gives "Production: 2
            // machines", and with one gives "Production: 1 machine".
            return (from e in machinesByEnvironment
                    select e.Environment + ": " + e.Machines.Count + " machine" + (e.Machines.Count > 1 ? "s" : "")).ToArray();
        }
    }
}
