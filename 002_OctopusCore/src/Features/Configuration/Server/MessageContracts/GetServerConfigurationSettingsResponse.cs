/*
 * Carries the list of per-provider settings summaries, already filtered and sorted by the handler.
 * Its required Resource holds one entry per visible provider that has at least one summary value.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    [MessageContract]
    public class GetServerConfigurationSettingsResponse
    {
        protected GetServerConfigurationSettingsResponse()
        {
        }

        public GetServerConfigurationSettingsResponse(IReadOnlyList<ServerConfigurationSettingsResource> resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// The list can be empty when no provider passes the access check or has a summary value.
        /// </summary>
        [Required]
        public IReadOnlyList<ServerConfigurationSettingsResource> Resource { get; set; }
    }
}
