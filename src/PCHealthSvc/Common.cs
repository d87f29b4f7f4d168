/*
 * Shared definitions for the PC Health service: enums that rate severity and describe tasks, a
 * fixed English message table keyed by MessagesId, the application's ids and data folder, and
 * small data classes. LocalizedMessages supplies the text for
 * GlobalApplicationInfo.PcHealthAppName, which is read once when that class initializes. It also
 * supplies the text of SBAException, which keeps the message id as well. SeverityStateBookkeeper
 * stores one SeverityState per key under a single lock. It combines the states that are not
 * ignored into one highest level, which depends on the declaration order of SeverityLevel.
 */
namespace Intel.SBA.Common
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// The declaration order ranks the levels: NA &lt; Normal &lt; Warning &lt; Critical.
	/// SeverityStateBookkeeper.State takes the Max by this order, so reordering members changes
	/// which level wins.
	/// </summary>
	public enum SeverityLevel
	{
		NA,
		Normal,
		Warning,
		Critical
	}

	/// <summary>
	/// Each value is a distinct bit, so values combine; for example, Configured | Running is 5.
	/// Unknown is 0, meaning no bit is set, and HasFlag(Unknown) is true for any value.
	/// </summary>
	[Flags]
	public enum TaskStatus
	{
		Unknown = 0,
		Configured = 1,
		Unconfigured = 2,
		Running = 4,
		InvalidConfiguration = 8,
		DisabledByUserOrAdmin = 16
	}

	public enum TaskType
	{
		LibraryApi,
		ServiceTool,
		WindowsBackup,
		WindowsTaskScheduler,
		Custom,
		Isv
	}

	public enum TaskFrequency
	{
		Disabled,
		Daily,
		Weekly,
		Monthly
	}

	public enum AlertDestination
	{
		None,
		UI
	}

	public enum IntegrationMode
	{
		Undetectable,
		Unsupported,
		Standalone
	}

	public enum ExpImpProfileStatus
	{
		None,
		Valid
	}

	public enum MessagesId
	{
		PCHealthAppName,
		UnknownError,
		FatalError,
		DataUpdateFails,
		DataUpdateSucceeds,
		DataUpdateSucceedsDescription,
		WindowsTaskScheduler,
		TaskMisconfigurationMessage,
		HealthTaskMisconfiguration,
		HealthTaskInvalidConfiguration,
		HealthTaskIncomplete,
		HealthTaskNotCompletedInTime,
		HealthTaskWillNotRun,
		HealthCenterWillMonitorTasksRisk,
		AlarmClockWrongConfiguration,
		ServiceAlarmClockSettingsInvalid,
		NotSBAMSP,
		NoHwSupport,
		CannotCreateOrUpdatePCHealthAlarmClock,
		UnableToCreateOrUpdatePCHealthAlarmClock,
		PCHealthAlarmClockSettingsUnavailable,
		UnableToGetPCHealthAlarmClockSettingsFromFW,
		IssueInRepairingHealtCenter,
		UnableToRepireHealthTask,
		UnableToRepireSpecificIssue,
		StartServicesFailedImport
	}

	public static class LocalizedMessages
	{
		/// <summary>
		/// Callers fill the {n} items with string.Format. In HealthTaskNotCompletedInTime, {1:%d}
		/// formats a TimeSpan as its whole days: 3 days 4 hours prints 3.
		/// </summary>
		private static readonly Dictionary<MessagesId, string> Messages = new Dictionary<MessagesId, string>
		{
			{ MessagesId.PCHealthAppName, "PC Health Center" },
			{ MessagesId.UnknownError, "Unknown error." },
			{ MessagesId.FatalError, "A fatal error occurred." },
			{ MessagesId.DataUpdateFails, "The settings of task {0} could not be saved by {1}." },
			{ MessagesId.DataUpdateSucceeds, "The settings of task {0} were saved." },
			{ MessagesId.DataUpdateSucceedsDescription, "Task {0} is scheduled as set." },
			{ MessagesId.WindowsTaskScheduler, "Windows Backup runs from the Windows Task Scheduler." },
			{ MessagesId.TaskMisconfigurationMessage, "The program that task {0} runs has been changed." },
			{ MessagesId.HealthTaskMisconfiguration, "Task {0} is not scheduled as {1} set it." },
			{ MessagesId.HealthTaskInvalidConfiguration, "The last run of task {0} did not succeed." },
			{ MessagesId.HealthTaskIncomplete, "Task {0} is incomplete." },
			{ MessagesId.HealthTaskNotCompletedInTime, "Task {0} has not completed successfully for {1:%d} days; the result of its last run is {2}." },
			{ MessagesId.HealthTaskWillNotRun, "Until it is repaired, the task will not do its work." },
			{ MessagesId.HealthCenterWillMonitorTasksRisk, "Until it is repaired, PC Health Center cannot make sure that its tasks run." },
			{ MessagesId.AlarmClockWrongConfiguration, "The alarm clocks that wake the PC for the tasks of {0} are wrong." },
			{ MessagesId.ServiceAlarmClockSettingsInvalid, "The alarm clocks of {0} in the firmware do not match its tasks." },
			{ MessagesId.NotSBAMSP, "This PC is not set up for Intel(R) Small Business Advantage." },
			{ MessagesId.NoHwSupport, "The hardware of this PC does not support Intel(R) Small Business Advantage." },
			{ MessagesId.CannotCreateOrUpdatePCHealthAlarmClock, "The firmware did not set the alarm clock of PC Health Center." },
			{ MessagesId.UnableToCreateOrUpdatePCHealthAlarmClock, "Unable to set the alarm clock that wakes the PC for its health tasks." },
			{ MessagesId.PCHealthAlarmClockSettingsUnavailable, "The alarm clock settings are unavailable." },
			{ MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW, "Unable to read the alarm clock settings from the firmware." },
			{ MessagesId.IssueInRepairingHealtCenter, "PC Health Center could not repair an issue." },
			{ MessagesId.UnableToRepireHealthTask, "Unable to schedule the task again." },
			{ MessagesId.UnableToRepireSpecificIssue, "Unable to run the task again." },
			{ MessagesId.StartServicesFailedImport, "The Task Scheduler service could not be started: the tasks cannot be imported." }
		};

		public static string GetMessage(MessagesId id)
		{
			// Returns the raw template without formatting it. Every MessagesId member has an entry
			// now; a new member with no entry here makes the indexer throw KeyNotFoundException.
			return Messages[id];
		}
	}

	public static class GlobalApplicationInfo
	{
		/// <summary>
		/// This is evaluated once, when the class first initializes. Later reads return that same
		/// string.
		/// </summary>
		public static readonly string PcHealthAppName = LocalizedMessages.GetMessage(MessagesId.PCHealthAppName);
		public static readonly Guid PcHealthGuid = new Guid("5a8e1f1e-7b0c-4d7e-9a57-4f3b2c1d0e01");
		public static readonly Guid PcHealthWindowsMaintenanceGuid = new Guid("5a8e1f1e-7b0c-4d7e-9a57-4f3b2c1d0e02");

		/// <summary>The SBA data folder: logs, task signatures, the service data</summary>
		public static string DataFolder
		{
			// The path is rebuilt on every read. With ProgramData set to C:\ProgramData this gives
			// C:\ProgramData\Intel\SBA. If the variable is unset, Path.Combine receives null and
			// throws ArgumentNullException.
			get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Intel", "SBA"); }
		}
	}

	public static class SupportInfo
	{
		public const string UpdatePcHealthTaskFails = "Updating PC health task {0} failed";
		/// <summary>
		/// When the second argument is an enum, {1:D} prints its integer value, so the line shows
		/// the member name followed by its number.
		/// </summary>
		public const string GetAlarmClockSettingsWithError = "Getting the alarm clock settings failed with status {0} ({1:D})";
	}

	public class SBAException : Exception
	{
		/// <summary>
		/// The message is the fixed text followed by " Status: " and the status's ToString().
		/// EventId keeps the id, so handlers can tell the cause without parsing the text.
		/// </summary>
		public SBAException(MessagesId eventId, IntelSba.Status status)
			: base(LocalizedMessages.GetMessage(eventId) + " Status: " + status)
		{
			EventId = eventId;
		}

		public MessagesId EventId { get; private set; }
	}

	public class SbaMessage
	{
		public Guid ApplicationId { get; set; }
		public string ApplicationName { get; set; }
		public SeverityLevel ApplicationSeverityLevel { get; set; }
		public int EventId { get; set; }
		public SeverityLevel EventSeverityLevel { get; set; }
		public string EventTitle { get; set; }
		public string Message { get; set; }
		public string EventSubId { get; set; }
	}

	public class ExpImpAppStatus
	{
		public string Name { get; set; }
		public bool IsConfigured { get; set; }
	}

	/// <summary>
	/// This is a mutable class. Ignore() changes the stored instance in place, and States hands out
	/// these same instances.
	/// </summary>
	public class SeverityState
	{
		public SeverityLevel SeverityLevel { get; set; }
		public bool Ignore { get; set; }
	}

	/// <summary>Keeps a severity level for each key; the state is the highest level of the keys not ignored</summary>
	public class SeverityStateBookkeeper<T>
	{
		/// <summary>
		/// This dictionary holds every key's state and also serves as the lock object for every
		/// member.
		/// </summary>
		private readonly Dictionary<T, SeverityState> _states = new Dictionary<T, SeverityState>();

		/// <summary>Sets the level; a level that changes is no longer ignored</summary>
		public void Set(T key, SeverityLevel level)
		{
			// Monitor locks are re-entrant, so the nested call to the three-argument Set can take
			// this lock again on the same thread.
			lock (_states)
			{
				SeverityState state;
				// The ignore flag survives only when the stored level equals the new one. Example:
				// a key stored as Warning and ignored stays ignored after Set(key, Warning) but
				// not after Set(key, Critical). A new key always starts not ignored.
				Set(key, level, _states.TryGetValue(key, out state) && state.SeverityLevel == level && state.Ignore);
			}
		}

		public void Set(T key, SeverityLevel level, bool ignore)
		{
			lock (_states)
			{
				// This replaces the state object instead of changing it, so instances obtained
				// earlier from States keep the old values.
				_states[key] = new SeverityState { SeverityLevel = level, Ignore = ignore };
			}
		}

		public SeverityLevel Get(T key)
		{
			lock (_states)
			{
				SeverityState state;
				// An unknown key gives NA. An ignored key still reports its level here; only State
				// skips it.
				return _states.TryGetValue(key, out state) ? state.SeverityLevel : SeverityLevel.NA;
			}
		}

		public void Ignore(T key, bool ignore)
		{
			lock (_states)
			{
				SeverityState state;
				// An unknown key is a no-op: Ignore never adds an entry.
				if (_states.TryGetValue(key, out state))
				{
					state.Ignore = ignore;
				}
			}
		}

		public SeverityLevel State
		{
			get
			{
				lock (_states)
				{
					// Example: {a: Warning, b: Critical but ignored} gives Warning. If the map is
					// empty or every key is ignored, DefaultIfEmpty gives NA; Max over an empty
					// sequence would throw instead.
					return _states.Values.Where(state => !state.Ignore).Select(state => state.SeverityLevel).DefaultIfEmpty(SeverityLevel.NA).Max();
				}
			}
		}

		public List<KeyValuePair<T, SeverityState>> States
		{
			get
			{
				lock (_states)
				{
					// The list is a snapshot of the pairs, but it holds the stored SeverityState
					// objects, so changes made through it reach the bookkeeper without taking the
					// lock.
					return _states.ToList();
				}
			}
		}
	}
}
