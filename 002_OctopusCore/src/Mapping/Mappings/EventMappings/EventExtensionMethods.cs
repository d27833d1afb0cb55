/*
 * Maps a stored audit event to two outputs. The full API resource stringifies the category,
 * unwraps the user id, renders HTML-encoded message text and adds a Self link. The flat CSV row
 * keeps raw values and adds the related ids and AutoId.
 */
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Mapping.Mappings.EventMappings;

public static class EventExtensionMethods
{
    public static EventResource ToEventResource(this Event source)
    {
        var metadata = source.GetMetadata();
        
        return new EventResource
        {
            Id = source.Id,
            Category = source.Category.ToString(),
            ChangeDetails = ToChangeDetailsResource(source.ChangeDetails),
            Comments = source.Comments,
            Details = source.Details,
            IdentityEstablishedWith = source.IdentityEstablishedWith,
            IpAddress = source.IpAddress,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            Message = source.Message,
            MessageReferences = source.MessageReferences?.ToList(),
            Occurred = source.Occurred,
            RelatedDocumentIds = source.RelatedDocumentIds.ToReferenceCollection(),
            SpaceId = source.SpaceId,
            UserAgent = source.UserAgent,
            UserId = source.UserId.Value,
            Username = source.Username,
            MessageHtml = Model.Events.EventFormatter.ToHtml(source, HttpUtility.HtmlEncode),
            Links = CalvaDor.MessageContracts.LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForMixed().Events.Get, new {id = source.Id}))
        };
    }

    /// <summary>
    /// DeepClone from Newtonsoft returns a JToken, so each result is cast back to JObject or
    /// JArray. A null context or null differences stays null through the null-conditional call, and
    /// the resource gets its own copy of each tree.
    /// </summary>
    static ChangeDetailsResource ToChangeDetailsResource(ChangeDetails source)
    {
        return new ChangeDetailsResource(
            (Newtonsoft.Json.Linq.JObject?) source.DocumentContext?.DeepClone(),
            (Newtonsoft.Json.Linq.JArray?) source.Differences?.DeepClone());
    }

    /// <summary>
    /// Unlike ToEventResource, this keeps Category and UserId in their model types, converts the
    /// release and deployment ids, and carries the related project, environment and tenant ids plus
    /// AutoId. It has no links, HTML or change details.
    /// </summary>
    public static EventCsvResource ToEventCsvResource(this Event source)
    {
        return new EventCsvResource
        {
            Id = source.Id,
            ProjectId = source.ProjectId,
            EnvironmentId = source.EnvironmentId,
            TenantId = source.TenantId,
            ReleaseId = source.ReleaseId.ToReleaseId(),
            DeploymentId = source.DeploymentId.ToDeploymentId(),
            IpAddress = source.IpAddress,
            Category = source.Category,
            UserId = source.UserId,
            Username = source.Username,
            Occurred = source.Occurred,
            Message = source.Message,
            Comments = source.Comments,
            Details = source.Details,
            IdentityEstablishedWith = source.IdentityEstablishedWith,
            UserAgent = source.UserAgent,
            SpaceId = source.SpaceId,
            AutoId = source.AutoId
        };
    }
}
