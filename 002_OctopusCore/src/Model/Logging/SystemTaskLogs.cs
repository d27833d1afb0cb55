/*
 * Persistable type with a parameterless constructor and a get-only string Id that is never
 * assigned here, so a new instance's Id is null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Logging
{
    public class SystemTaskLogs : IId<string>, ICanBePersisted
    {
        public SystemTaskLogs()
        {
        }

        public string Id { get; }
    }
}
