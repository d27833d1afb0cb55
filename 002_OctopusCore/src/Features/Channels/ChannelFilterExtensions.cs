/*
 * Keeps only the channels whose ProjectId equals the project's id after ToProjectId, comparing by
 * equality.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Channels
{
    public static class ChannelFilterExtensions
    {
        public static IEnumerable<Channel> FilterByProject(this IEnumerable<Channel> items, Project project)
        {
            return items.Where(c => c.ProjectId == project.Id.ToProjectId());
        }
    }
}
