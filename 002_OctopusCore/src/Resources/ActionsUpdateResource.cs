/*
 * Data shape for an update request: a required version, arrays of action ids keyed by process id,
 * default property values, overrides and links. The constructor fills every collection, so none
 * start null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using PropertyValueResource = CalvaDor.MessageContracts.PropertyValueResource;

namespace Octopus.Core.Resources
{
    public class ActionsUpdateResource : IResource
    {
        public ActionsUpdateResource()
        {
            ActionIdsByProcessId = new Dictionary<string, string[]>();
            // Defaults and overrides match keys case-insensitively, so "Name" and "name" are one
            // entry, while ActionIdsByProcessId keys stay case-sensitive.
            DefaultPropertyValues = new Dictionary<string, PropertyValueResource>(StringComparer.OrdinalIgnoreCase);
            Overrides = new Dictionary<string, PropertyValueResource>(StringComparer.OrdinalIgnoreCase);
            Links = new LinkCollection();
        }

        public string Id { get; set; }

        [Required]
        public int Version { get; set; }

        [Required]
        public Dictionary<string, string[]> ActionIdsByProcessId { get; set; }

        public Dictionary<string, PropertyValueResource> DefaultPropertyValues { get; set; }

        public Dictionary<string, PropertyValueResource> Overrides { get; set; }

        public LinkCollection Links { get; set; }
    }
}
