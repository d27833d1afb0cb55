/*
 * Exposes an API key's id, purpose, owning user id, creation time and optional expiry as settable
 * properties.
 */
using System;

namespace Octopus.Core.Resources
{
    public interface IApiKeyResource
    {
        string? Id { get; set; }
        string? Purpose { get; set; }
        string? UserId { get; set; }
        DateTimeOffset Created { get; set; }
        DateTimeOffset? Expires { get; set; }
    }
}
