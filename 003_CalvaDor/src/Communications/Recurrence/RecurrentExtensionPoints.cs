/*
 * Gives an actor a repeating RecurCommand on a fixed interval, driven by timeouts set with the
 * well-known Clock actor. Recurrent sets a reminder when it is attached. Each elapsed reminder
 * from its own session sets the next reminder and sends a RecurCommand to the actor. The aspect
 * lets that command through only if it belongs to the current session and has not expired.
 */
using System;
using Octopus.Platform.Diagnostics;
using Pipefish;
using Pipefish.Core;
using Pipefish.Hosting;
using Pipefish.Messages.Timing;

namespace CalvaDor.Communications.Recurrence
{
    public class RecurCommand : IMessage
    {
        public Guid Session { get; private set; }

        public RecurCommand(Guid session)
        {
            Session = session;
        }
    }

    public class RecurrenceReminder
    {
        public Guid Session { get; private set; }

        public RecurrenceReminder(Guid session)
        {
            Session = session;
        }
    }

    public class Recurrent : Aspect, IRecurrent, IAspectReceiving<TimeoutElapsedEvent>, IAspectReceiving<RecurCommand>
    {
        private readonly TimeSpan interval;

        private readonly ILog log = Log.Octopus();
        /// <summary>
        /// A new Guid for each aspect instance; reminders or commands tagged with any other Guid,
        /// such as ones from an earlier instance, are ignored.
        /// </summary>
        private readonly Guid thisSession = Guid.NewGuid();

        public Recurrent(TimeSpan interval)
        {
            this.interval = interval;
        }

        public override void Attach(IActor actor, IActivitySpace space)
        {
            base.Attach(actor, space);

            log.VerboseFormat("Beginning a new recurrence session for {0}: {1}", Actor.Id, thisSession);

            SetReminder();
        }

        private void SetReminder()
        {
            var reminder = new RecurrenceReminder(thisSession);
            // With a 30-second interval, each reminder fires 30 seconds after it is set, and the
            // handler below sets the next one at that moment, so the actor never has to re-arm the
            // schedule itself.
            Send(Space.WellKnownActorId("Clock"), new SetTimeoutCommand(DateTime.UtcNow + interval, reminder));
        }

        public Intervention Recieving(TimeoutElapsedEvent message)
        {
            var reminder = message.Reminder as RecurrenceReminder;
            if (reminder != null)
            {
                if (reminder.Session != thisSession)
                {
                    log.Verbose("Ignoring recurrence reminder as it was set in an earlier session");
                }
                else
                {
                    // Setting the next reminder before sending keeps the schedule running even
                    // while the actor is still busy with an earlier command.
                    SetReminder();
                    Send(Actor.Id, new RecurCommand(thisSession), interval);
                }

                return Intervention.Handled;
            }

            return Intervention.NotInterested;
        }

        public Intervention Recieving(RecurCommand command)
        {
            if (command.Session != thisSession)
            {
                log.Verbose("Ignoring recurrence command as it was set in an earlier session");
                return Intervention.Handled;
            }

            var metadata = command.GetMessage();
            var expires = metadata.TryGetExpiresAt();

            // A command that waited past its expiry, for instance behind a slow earlier run, is
            // consumed here so runs do not pile up; the next reminder produces a fresh command.
            if (expires.HasValue && expires.Value < DateTime.UtcNow)
            {
                log.WarnFormat("The actor {0} was busy beyond its next scheduled recurrence; waiting for next.", Actor);
                return Intervention.Handled;
            }

            // Only a current, unexpired command reaches this point, and NotInterested leaves it
            // for the actor's own handler.
            return Intervention.NotInterested;
        }
    }
}
