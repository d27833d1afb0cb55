/*
 * Checks that the event id fix skips an event, and returns false, when one of its message
 * references would read past the end of the message.
 */
using Newtonsoft.Json.Linq;
using Octopus.Core.UpgradeScripts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0109FixIncorrectIdsInEventsTests
{
    [Fact]
    public void FixIds_skips_an_event_whose_reference_runs_one_past_the_message()
    {
        // The message is 38 characters long and Rules-12 starts at index 30. A length of 9
        // therefore ends one character past the message.
        var @event = new Script0109FixIncorrectIdsInEvents.EventForThisFix
        {
            Id = "Events-1",
            Message = "Rules and Rule Steps removed: Rules-12",
            RelatedDocumentIds = "|Prod|",
            JSON = JObject.Parse("{\"MessageReferences\":[{},{\"ReferencedDocumentId\":\"Prod\",\"StartIndex\":30,\"Length\":9}]}")
        };
        var relatedDocument = new Script0109FixIncorrectIdsInEvents.EventRelatedDocumentForThisFix { Id = 1, EventId = "Events-1", RelatedDocumentId = "Prod" };

        Assert.False(Script0109FixIncorrectIdsInEvents.FixIds(@event, relatedDocument));
    }
}
