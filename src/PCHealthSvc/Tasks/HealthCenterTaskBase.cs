/*
 * Keeps one health task in the Windows Task Scheduler in step with its TaskData and reports the
 * scheduler's view of that task. Register turns TaskData into task XML through Definition and
 * Trigger and stores it under TaskPath. Every state property opens a fresh scheduler connection
 * through RegisteredTask and reads the live task, so nothing from the scheduler is cached between
 * calls. IsConfigurationConsistent rebuilds the same XML and compares it with what the scheduler
 * holds, and a shared signatures file records, per task name, the command the task runs. Two
 * FileSystemWatchers, one on the scheduler's task file and one on the program file, raise
 * TaskUpdateEvent; Dispose stops both.
 */
namespace Intel.SBA.PCHealthCenter.Common
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Xml.Linq;
	using Intel.SBA.Common;
	using Intel.SBA.ConfigurationData;
	using Intel.SBA.Utils;
	using TaskScheduler;

	///<summary>A health task: a program that the Windows Task Scheduler runs on the schedule of its TaskData</summary>
	public abstract class HealthCenterTaskBase : IDisposable
	{
		#region Members

		/// <summary>
		/// The same name forms the scheduler folder in TaskPath and the folder under System32\Tasks
		/// that StartWatchingForUpdates watches, so the two must stay equal.
		/// </summary>
		private const string TasksFolderName = "Intel(R) Small Business Advantage";
		/// <summary>
		/// These are RegisterTask's flags, the Task Scheduler's create-or-update value, so
		/// registering again over an existing task replaces its definition instead of failing.
		/// </summary>
		private const int TaskCreateOrUpdate = 6;
		/// <summary>
		/// Every element that is built or looked up must carry this namespace; a lookup without it
		/// returns null, and DeepEquals would then compare nulls.
		/// </summary>
		private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";
		/// <summary>
		/// The trigger's start lies in the past, and only the added time of day matters: a
		/// TimeOfDay of 02:30 gives a StartBoundary of 2000-01-01T02:30:00.
		/// </summary>
		private static readonly DateTime StartBoundary = new DateTime(2000, 1, 1);
		protected readonly ILogger _logger;
		private FileSystemWatcher _taskWatcher;
		private FileSystemWatcher _programWatcher;

		#endregion

		protected HealthCenterTaskBase(TaskData taskData, ILogger logger)
		{
			TaskData = taskData;
			_logger = logger;
			TaskSchedulingSettingDate = taskData.TaskSchedulingSettingDate;
		}

		///<summary>Raised with the task's name when a run ends, the registered task changes or its program file changes</summary>
		public event Action<string> TaskUpdateEvent;

		public TaskData TaskData { get; private set; }
		public DateTime TaskSchedulingSettingDate { get; set; }
		public DateTime ReportedNextTimeScheduled { get; set; }
		public DateTime ReportedLastTimeTaskRun { get; set; }
		public TaskStatus ReportedState { get; set; }

		public string Name
		{
			get { return TaskData.Name; }
		}

		public TaskType TaskType
		{
			get { return TaskData.TaskType; }
		}

		public TimeSpan TimeOfDay
		{
			get { return TaskData.TimeOfDay; }
		}

		public bool IsPcHealthTask
		{
			get { return TaskData.IsPcHealthTask; }
		}

		public bool Enabled
		{
			get { return TaskData.TaskFrequency != TaskFrequency.Disabled; }
		}

		public bool IgnoreFailure
		{
			get { return TaskData.IgnoreFailure; }
			set { TaskData.IgnoreFailure = value; }
		}

		public bool IgnoreIncomplete
		{
			get { return TaskData.IgnoreIncomplete; }
			set { TaskData.IgnoreIncomplete = value; }
		}

		///<summary>The program that the task runs</summary>
		protected abstract string ProgramPath { get; }

		protected virtual string ProgramArguments
		{
			get { return TaskData.ExecutionCommandArguments; }
		}

		#region Schedule

		public DateTime NextTimeScheduled
		{
			get
			{
				// All schedule times are local and read DateTime.Now. Daily example: at 14:00 with
				// TimeOfDay 02:30, today's 02:30 has passed, so the result is tomorrow at 02:30.
				var now = DateTime.Now;
				var next = now.Date.Add(TimeOfDay);
				switch (TaskData.TaskFrequency)
				{
					case TaskFrequency.Daily:
						return next > now ? next : next.AddDays(1);
					case TaskFrequency.Weekly:
						// This adds the days forward to the target weekday. Example: today is
						// Wednesday (3) and the target is Monday (1), so (1 - 3 + 7) % 7 = 5 days;
						// if that is today and the time has passed, the run moves a week on.
						next = next.AddDays((TaskData.DayOfWeek - now.DayOfWeek + 7) % 7);
						return next > now ? next : next.AddDays(7);
					case TaskFrequency.Monthly:
						next = MonthlyRun(now);
						// AddMonths may clamp the day, but MonthlyRun reads only the year and the
						// month, so the clamp has no effect here.
						return next > now ? next : MonthlyRun(now.AddMonths(1));
					default:
						return DateTime.MaxValue;
				}
			}
		}

		///<summary>Days between the next run and the one after it</summary>
		public int NextScheduleInterval
		{
			get
			{
				switch (TaskData.TaskFrequency)
				{
					case TaskFrequency.Daily:
						return 1;
					case TaskFrequency.Weekly:
						return 7;
					case TaskFrequency.Monthly:
						var next = NextTimeScheduled;
						// This is the gap to the run in the month after. Example: DayOfMonth 31
						// and a next run on 31 January give 28 February in a non-leap year, which
						// is 28 days.
						return (MonthlyRun(next.AddMonths(1)) - next).Days;
					default:
						return 0;
				}
			}
		}

		private DateTime MonthlyRun(DateTime month)
		{
			// The day is clamped to between 1 and the month's length: DayOfMonth 31 gives 30 in
			// April, and 0 or a negative value gives day 1.
			return new DateTime(month.Year, month.Month, Math.Max(1, Math.Min(TaskData.DayOfMonth, DateTime.DaysInMonth(month.Year, month.Month)))).Add(TimeOfDay);
		}

		#endregion

		#region State

		public DateTime LastTimeTaskRun
		{
			get
			{
				// A local copy means one scheduler lookup, so the null check and the read concern
				// the same task.
				var registeredTask = RegisteredTask;
				return registeredTask == null ? DateTime.MinValue : registeredTask.LastRunTime;
			}
		}

		public int LastError
		{
			get
			{
				var registeredTask = RegisteredTask;
				// An unregistered task reports 0, the same value as a successful result.
				return registeredTask == null ? 0 : registeredTask.LastTaskResult;
			}
		}

		///<summary>The scheduler runs the task now</summary>
		public bool Running
		{
			get
			{
				var registeredTask = RegisteredTask;
				return registeredTask != null && registeredTask.State == _TASK_STATE.TASK_STATE_RUNNING;
			}
		}

		public TimeSpan TimeFromLastSuccessfulRun
		{
			get
			{
				var registeredTask = RegisteredTask;
				// Only a run that has ended with result 0 counts. The latest of the three dates
				// wins: with a stored success on 5 March, a scheduling date of 1 March and a
				// scheduler success on 10 March, the time is measured from 10 March, so a newly
				// set schedule does not look overdue at once.
				var lastRun = LastRunEnded(registeredTask) && registeredTask.LastTaskResult == 0 ? registeredTask.LastRunTime : DateTime.MinValue;
				return DateTime.Now - new[] { TaskData.LastKnownSuccesfullRun, TaskData.TaskSchedulingSettingDate, lastRun }.Max();
			}
		}

		///<summary>A run after the last warning of a failure failed</summary>
		public bool TaskFailedAgain
		{
			get
			{
				var registeredTask = RegisteredTask;
				// The run has to have ended with a non-zero result after the last warning, so one
				// failure is reported only once.
				return LastRunEnded(registeredTask) && registeredTask.LastTaskResult != 0 && registeredTask.LastRunTime > TaskData.LastUnsucesfullWarning;
			}
		}

		public bool IsLogMessageForErrorRequired
		{
			// The first alternative looks only at the stored flags; the second looks at the
			// scheduler's last run and holds even when IgnoreFailure is set.
			get { return (!TaskData.TaskFailedErrorMessageWasSent && !IgnoreFailure) || TaskFailedAgain; }
		}

		///<summary>The flags HealthCenter reacts to; Running: the last run ended without success</summary>
		public TaskStatus State
		{
			get
			{
				var state = TaskStatus.Unknown;
				var registeredTask = RegisteredTask;
				if (!IsConfigurationConsistent)
				{
					state |= TaskStatus.Unconfigured;
				}
				// TaskData wants the task enabled, but the registered task is disabled.
				if (registeredTask != null && !registeredTask.Enabled && Enabled)
				{
					state |= TaskStatus.DisabledByUserOrAdmin;
				}
				if (LastRunEnded(registeredTask))
				{
					state |= registeredTask.LastTaskResult == 0 ? TaskStatus.Configured : TaskStatus.Running;
				}
				// The task is overdue after its interval plus one day. Example: a weekly task with
				// no success for more than 8 days is flagged; a monthly one uses the computed gap,
				// for instance 32 days after a 31-day interval.
				if (Enabled && TimeFromLastSuccessfulRun > TimeSpan.FromDays(NextScheduleInterval + 1))
				{
					state |= TaskStatus.InvalidConfiguration;
				}
				return state;
			}
		}

		private static bool LastRunEnded(IRegisteredTask registeredTask)
		{
			// This is false for a null task, so a caller that gets true may read registeredTask's
			// members without a null check.
			return registeredTask != null && registeredTask.State != _TASK_STATE.TASK_STATE_RUNNING && registeredTask.LastRunTime > DateTime.MinValue;
		}

		///<summary>The registered task exists, is enabled and is what ScheduleTask would register now</summary>
		public bool IsConfigurationConsistent
		{
			get
			{
				var registeredTask = RegisteredTask;
				if (registeredTask == null || !registeredTask.Enabled)
				{
					return false;
				}
				// Only Triggers and Actions are compared, which is why the enabled state is
				// checked separately above and why the argument to Definition does not matter.
				// DeepEquals needs the same elements in the same order with the same text, so any
				// scheduler rewrite of a value inside them makes this false.
				var registered = XElement.Parse(registeredTask.Xml);
				var definition = Definition(true);
				return XNode.DeepEquals(registered.Element(TaskNamespace + "Triggers"), definition.Element(TaskNamespace + "Triggers")) &&
				       XNode.DeepEquals(registered.Element(TaskNamespace + "Actions"), definition.Element(TaskNamespace + "Actions"));
			}
		}

		#endregion

		#region Task Scheduler

		public void ScheduleTask()
		{
			// A Disabled frequency still registers a task, but a disabled one whose Triggers
			// element is empty, because Trigger returns null.
			Register(Enabled);
		}

		public void CreateAsDisabledIfTaskNotExist()
		{
			// A task that already exists is left untouched, settings included.
			if (RegisteredTask == null)
			{
				Register(false);
			}
		}

		///<summary>Asks the scheduler to run the task now</summary>
		public bool Run()
		{
			var registeredTask = RegisteredTask;
			if (registeredTask == null)
			{
				return false;
			}

			try
			{
				// No parameters are passed. Any exception from the scheduler is logged and
				// reported as false rather than thrown.
				registeredTask.Run(null);
				return true;
			}
			catch (Exception exception)
			{
				_logger.Error(exception);
				return false;
			}
		}

		protected static ITaskFolder RootFolder
		{
			get
			{
				// Each access makes a new scheduler connection; null arguments connect to the
				// local machine as the current user.
				var schedulerService = new TaskSchedulerClass();
				schedulerService.Connect(null, null, null, null);
				return schedulerService.GetFolder(@"\");
			}
		}

		protected string TaskPath
		{
			// Example: a task named "Disk Check" gives \Intel(R) Small Business Advantage\Disk
			// Check.
			get { return @"\" + TasksFolderName + @"\" + Name; }
		}

		protected IRegisteredTask RegisteredTask
		{
			get
			{
				try
				{
					// A missing task surfaces as FileNotFoundException and becomes null; any other
					// exception reaches the caller.
					return RootFolder.GetTask(TaskPath);
				}
				catch (FileNotFoundException)
				{
					return null;
				}
			}
		}

		///<summary>An element (Command, Arguments) of the program that the registered task runs</summary>
		protected string RegisteredExec(string element)
		{
			var registeredTask = RegisteredTask;
			if (registeredTask == null)
			{
				return null;
			}
			// This takes the first Exec anywhere in the task. A missing Exec or a missing child
			// element both give null.
			var exec = XElement.Parse(registeredTask.Xml).Descendants(TaskNamespace + "Exec").FirstOrDefault();
			return exec == null ? null : (string)exec.Element(TaskNamespace + element);
		}

		private void Register(bool enabled)
		{
			_logger.Verbose("Registering task " + Name + (enabled ? " enabled" : " disabled"));
			RootFolder.RegisterTask(TaskPath, Definition(enabled).ToString(), TaskCreateOrUpdate, null, null, _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, null);
		}

		private XElement Definition(bool enabled)
		{
			var ns = TaskNamespace;
			// The same builder makes both the registered XML and the expected XML that
			// IsConfigurationConsistent compares. Null content, from Trigger or from empty
			// arguments, is simply left out.
			return new XElement(ns + "Task", new XAttribute("version", "1.2"),
				new XElement(ns + "Triggers", Trigger()),
				new XElement(ns + "Settings", new XElement(ns + "Enabled", enabled), new XElement(ns + "WakeToRun", true)),
				new XElement(ns + "Actions", new XElement(ns + "Exec", new XElement(ns + "Command", ProgramPath),
					string.IsNullOrEmpty(ProgramArguments) ? null : new XElement(ns + "Arguments", ProgramArguments))));
		}

		private XElement Trigger()
		{
			var ns = TaskNamespace;
			XElement schedule;
			switch (TaskData.TaskFrequency)
			{
				case TaskFrequency.Daily:
					schedule = new XElement(ns + "ScheduleByDay", new XElement(ns + "DaysInterval", 1));
					break;
				case TaskFrequency.Weekly:
					// DayOfWeek names such as Monday are also the schema's element names, so
					// ToString gives the right element.
					schedule = new XElement(ns + "ScheduleByWeek", new XElement(ns + "DaysOfWeek", new XElement(ns + TaskData.DayOfWeek.ToString())), new XElement(ns + "WeeksInterval", 1));
					break;
				case TaskFrequency.Monthly:
					schedule = new XElement(ns + "ScheduleByMonth", new XElement(ns + "DaysOfMonth", new XElement(ns + "Day", TaskData.DayOfMonth)),
						new XElement(ns + "Months", CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).Select(month => new XElement(ns + month))));
					break;
				default:
					return null;
			}
			// Example: TimeOfDay 02:30 gives StartBoundary 2000-01-01T02:30:00, followed by the
			// schedule element.
			return new XElement(ns + "CalendarTrigger", new XElement(ns + "StartBoundary", StartBoundary.Add(TimeOfDay)), schedule);
		}

		#endregion

		#region Signature

		///<summary>The tasks' signatures; the host hands its text to ImportData</summary>
		public static string SignaturesFile
		{
			get { return Path.Combine(GlobalApplicationInfo.DataFolder, "PCHealthSignatures.xml"); }
		}

		///<summary>Records the program that the registered task runs</summary>
		public void SaveTaskSignDetails()
		{
			var signatures = LoadSignatures();
			// All entries with this name are removed, however many there are, and entries for
			// other tasks are kept.
			signatures.RemoveAll(item => item.Name == Name);
			// The registered command is preferred; ProgramPath is used only when no task or no
			// Command exists.
			signatures.Add(new HealthCenterConfigurationItem { Guid = TaskData.Guid, Name = Name, ExecutionCommandPath = RegisteredExec("Command") ?? ProgramPath });
			Directory.CreateDirectory(GlobalApplicationInfo.DataFolder);
			File.WriteAllText(SignaturesFile, StringSerializer.SerializeObject(signatures));
		}

		///<summary>The registered task runs the program recorded for it</summary>
		public bool CheckTaskSignature()
		{
			var command = RegisteredExec("Command");
			var signature = LoadSignatures().Find(item => item.Name == Name);
			// This is true when there is nothing to compare. Otherwise it is an ordinal,
			// case-sensitive match, so C:\a.exe and c:\a.exe count as different.
			return command == null || signature == null || signature.ExecutionCommandPath == command;
		}

		private static List<HealthCenterConfigurationItem> LoadSignatures()
		{
			// A missing file gives an empty list, so the first save creates the file.
			return File.Exists(SignaturesFile) ? StringSerializer.DeserializeObject<List<HealthCenterConfigurationItem>>(File.ReadAllText(SignaturesFile)) : new List<HealthCenterConfigurationItem>();
		}

		#endregion

		#region Watchers

		public void StartWatchingForUpdates()
		{
			StopWatchingForUpdates();
			// Path.Combine throws if SystemRoot is unset. The task name is used as the filter, so
			// * or ? in a name would match other files too.
			_taskWatcher = Watch(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "Tasks", TasksFolderName), Name);
		}

		public void StopWatchingForUpdates()
		{
			if (_taskWatcher != null)
			{
				_taskWatcher.Dispose();
				_taskWatcher = null;
			}
		}

		public void StartFileSystemWatcher()
		{
			if (_programWatcher != null)
			{
				_programWatcher.Dispose();
			}
			// A bare file name gives an empty directory and a null ProgramPath gives null; in both
			// cases Watch creates no watcher.
			_programWatcher = Watch(Path.GetDirectoryName(ProgramPath), Path.GetFileName(ProgramPath));
		}

		private FileSystemWatcher Watch(string folder, string file)
		{
			// A missing folder means no watcher and no error; nothing is watched until this is
			// called again after the folder exists.
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			{
				return null;
			}
			var watcher = new FileSystemWatcher(folder, file);
			watcher.Changed += OnUpdate;
			watcher.Created += OnUpdate;
			watcher.Deleted += OnUpdate;
			watcher.Renamed += OnUpdate;
			// Events arrive on thread-pool threads, and one write can raise several of them, so
			// TaskUpdateEvent handlers may run concurrently and more than once.
			watcher.EnableRaisingEvents = true;
			return watcher;
		}

		private void OnUpdate(object sender, FileSystemEventArgs e)
		{
			// The handler is copied first, so an unsubscription between the check and the call
			// cannot cause a null call.
			var handler = TaskUpdateEvent;
			if (handler != null)
			{
				handler(Name);
			}
		}

		public void Dispose()
		{
			// Only the watchers are released; the registered task stays in the scheduler.
			StopWatchingForUpdates();
			if (_programWatcher != null)
			{
				_programWatcher.Dispose();
				_programWatcher = null;
			}
		}

		#endregion
	}
}
