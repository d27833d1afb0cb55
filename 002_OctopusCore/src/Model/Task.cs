/*
 * Models a serialized server task that moves from Queued through Executing to a final state, and
 * records error text, output and the size of its log attachment. Callers pass the current UTC time
 * to CheckForExpiry, which turns a Queued or Executing task into TimedOut once its updates stop,
 * using the two minute constants. Pause and Resume move the task out of the queue and back in.
 * Clone makes a fresh queued copy with a new queue time. ContributeVariables publishes the id,
 * name and arguments to a variable dictionary.
 */
using System;
using Octopus.Shared.Contracts;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
	public class Task : IContributeVariables
	{
		/// <summary>
		/// Allowed minutes since LastUpdatedTime, once the task has been updated at least once.
		/// </summary>
		public const int MinutesBeforeExecutingTasksTimeOut = 2;
		/// <summary>
		/// Allowed minutes since QueueTime for a task whose LastUpdatedTime was never set.
		/// </summary>
		public const int MinutesBeforeQueuedTasksCancel = 20;

		public Task(string name, string description, string arguments, DateTimeOffset queueTime)
		{
			Name = name;
			Arguments = arguments;
			QueueTime = queueTime;
			Description = description;
			ErrorMessage = string.Empty;
			Output = string.Empty;
			// Every new task starts Queued, with empty rather than null error and output text.
			State = TaskState.Queued;
		}

		public string Id { get; protected set; }
		public string Name { get; private set; }
		public string Arguments { get; set; }
		public string Description { get; private set; }
		public DateTimeOffset QueueTime { get; private set; }

		public DateTimeOffset? LastUpdatedTime { get; set; }
		public DateTimeOffset? CompletedTime { get; set; }

		public string ErrorMessage { get; set; }
		public string Output { get; set; }
		public string ConcurrencyTag { get; set; }

		public Guid ProcessorId { get; set; }
		public TaskState State { get; set; }

		[JsonIgnore]
		public string LogFileAttachmentKey
		{
			get
			{
				// Throws while Id is null; for Id tasks-5 the key is
				// attachments/tasks-5/output-log.
				if (Id == null) throw new NotSupportedException("The Id property has not been set on this task, so an attachment key cannot be calculated.");
				return string.Format("attachments/{0}/output-log", Id);
			}
		}

		public long LogFileAttachmentSize { get; set; }

		[JsonIgnore]
		public TimeSpan Duration
		{
			// An unfinished task is measured up to now, so the value keeps growing until
			// CompletedTime is set; queued at 10:00 and completed at 10:05 gives five minutes.
			get { return (CompletedTime ?? DateTimeOffset.UtcNow).Subtract(QueueTime); }
		}

		public bool IsRetryAllowed
		{
			// Only tasks named Deploy refuse a retry; every other name allows one.
			get { return Name != TaskNames.Deploy; }
		}

		public Task Clone(DateTimeOffset queueTime)
		{
			// The copy keeps only name, description and arguments; Id stays null, state returns to
			// Queued, and output, errors and ProcessorId take their defaults.
			return new Task(Name, Description, Arguments, queueTime);
		}

		public void CheckForExpiry(DateTimeOffset utcNow)
		{
			if (HasBeenExecutingForTooLong(utcNow))
			{
				// The old state is captured before it is overwritten, so the message can say which
				// phase stalled.
				var previousState = State;

				State = TaskState.TimedOut;

				// The existing message is kept, and a CRLF separates it from the new explanation.
				var error = string.Empty
					+ ErrorMessage + "\r\n";

				ErrorMessage = previousState == TaskState.Executing
					? error + "The task was executing, but the CalvaDor process that was executing the task stopped updating. The server process is expected to update the task every few seconds. Please verify that the CalvaDor process is running, and check the event log for any errors."
					: error + "The task was queued, but the CalvaDor process did not attempt to execute the task in a timely fashion. Please verify that the CalvaDor process is running, and check the event log for any errors.";
			}
		}

		bool HasBeenExecutingForTooLong(DateTimeOffset utcNow)
		{
			// Only Queued and Executing tasks can expire; Paused or finished tasks always return
			// false.
			if (State == TaskState.Queued || State == TaskState.Executing)
			{
				if (LastUpdatedTime == null)
				{
					// A task that was never updated and was queued at 10:00 expires when checked
					// at 10:21, since 21 > 20; at exactly 20 minutes it does not.
					return utcNow.Subtract(QueueTime).TotalMinutes > MinutesBeforeQueuedTasksCancel;
				}

				// Once a task has been updated, a gap of more than two minutes since that update
				// expires it, even if it is still Queued.
				return utcNow.Subtract(LastUpdatedTime.Value).TotalMinutes > MinutesBeforeExecutingTasksTimeOut;
			}

			return false;
		}

		public void Pause()
		{
			State = TaskState.Paused;
		}

		public void Resume()
		{
			// Clearing ProcessorId detaches the task from its previous processor before it returns
			// to Queued.
			ProcessorId = Guid.Empty;
			State = TaskState.Queued;
		}

		public void ContributeVariables(VariableDictionary variables)
		{
            variables.Set(SpecialVariables.Task.Id, this.Id);
            variables.Set(SpecialVariables.Task.Name, this.Name);
            variables.Set(SpecialVariables.Task.Arguments, this.Arguments);
            // The id is written twice, under the current and the legacy task id variable names.
            variables.Set(SpecialVariables.Task.LegacyTaskId, this.Id);
		}
	}
}
