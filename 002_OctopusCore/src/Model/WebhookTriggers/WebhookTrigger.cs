/*
 * Serves as the base aggregate for webhook triggers, holding the space, name and secret. Name and
 * space are set only at construction, while derived types may replace the secret.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.WebhookTriggers;

public abstract class WebhookTrigger :
    Aggregate,
    IMayHaveSpace
{
    protected
        WebhookTrigger(SpaceId spaceId, string name, SensitiveString secret)
    {
        Name = name;
        SpaceId = spaceId;
        Secret = secret;
    }

    public SpaceId SpaceId { get; private set; }

    public string Name { get; private set; }
    public SensitiveString Secret { get; protected set; }
}
