/*
 * Manages a set of scheduled PC health maintenance tasks: it builds task objects from persisted
 * task data, keeps them registered in the Windows Task Scheduler, and programs firmware alarm
 * clocks so the machine wakes a few minutes before tasks are due. HealthCenterStart restores saved
 * severity states, applies upgrade fixes to the stored task list, builds the tasks, checks each
 * one and subscribes to its update event. ScheduelTask, Unconfigure, the ISV registration calls
 * and ImportData change the task list and then push alarm clocks again through SetAlarmClock.
 * Power events and task update events decide whether the machine is held awake or suspended again
 * after a wake. _tasks and _data.TasksData are kept in step under _syncObject, severity writes go
 * through SeverityLock, and severity changes are published as one aggregated state through the
 * messages service.
 */
namespace Intel.SBA.PCHealthCenter.Service
{
	using Intel.SBA.ConfigurationData;
	using Intel.SBA.Common.Contracts;
	using Intel.SBA.Common;
	using Intel.SBA.ServiceManager.Common;
	using Intel.SBA.ServiceManager.Common.Contracts;
	using Intel.SBA.Utils;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.ServiceProcess;
	using Common;
	using Intel.SBA.Common.Configuration;
	using Task = Common.HealthCenterTaskBase;
	using TaskScheduler;
	using Intel.SBA.IsvSdk.Common;
	using AlarmClockId = System.String;
    using System.IO;

    ///<summary>Service implementation toward the hosting service manager</summary>
    [Export(typeof(IUnconfigure))]
	[Export(typeof(IWmiProvider))]
	[Export(typeof(IHealthCenter))]
	[Export(typeof(IApplication))]
	[Export(typeof(IOnTimeChange))]
	[Export(typeof(IIsvApplication))]
	[Export(typeof(IExporterImporter))]
	class HealthCenter : WmiProviderBase, IApplication, IUnconfigure, IHealthCenter, IOnTimeChange, IDisposable, IExporterImporter, IIsvApplication
	{
		#region Members

		/// <summary>
		/// Lead time used in two places: alarm clocks are set this long before a task's next run,
		/// and after a wake a task counts as due if it starts within this window.
		/// </summary>
		private static readonly TimeSpan MinutesToWakeMachineBeforeFirstTask = TimeSpan.FromMinutes(5);
		private const int MaxAlarmClockID = 1;
		/// <summary>
		/// Delay passed to _powerManagement.Suspend once every due task has finished on a non-PCH
		/// platform; 2 * 60 gives 120.
		/// </summary>
		private const ulong SecondsToSleepAfterOnPluggedIn = 2 * 60;
		private const int FwNumOfRetries = 5;
		private readonly IPowerManagement _powerManagement;
		/// <summary>
		/// Live task objects, one per entry in _data.TasksData that is not disabled. Changes happen
		/// under _syncObject so the two lists stay in step.
		/// </summary>
		private readonly List<Task> _tasks = new List<Task>();
		private readonly IMessages _messages;
		private readonly ILogger _logger;
		private readonly IServiceCredentials _serviceCredentials;
		private readonly HealthCenterData _data;
		private readonly IServiceData _serviceData;
		/// <summary>
		/// Set by HealthCenterStop and never cleared; ScheduelTask and CheckTask read it to refuse
		/// new work during shutdown.
		/// </summary>
		private bool _stopping = false;
		private readonly IsvHealthCenterData _isvHealthCenterData;

		/// <summary>
		/// Static so that the static UnconfigureWhenMachineUnprovisioned can query firmware without
		/// an instance.
		/// </summary>
		private static readonly IntelSba.ISbaFwManager SbaFwManager = IntelSba.SbaFwManagerFactory.Instance;
		/// <summary>
		/// Set in OnPowerEvent after a wake that should end in sleep again, and cleared in
		/// TasksUpdateEvent once no due task is left.
		/// </summary>
		private bool _needToGoToSleep = false;
		/// <summary>
		/// When true, the AlarmClockSettings getter reads firmware again instead of returning
		/// _alarmClockSettings; power events and SetAlarmClock set it.
		/// </summary>
		private bool _refreshAlarmClockSettings = false;
		/// <summary>
		/// Last alarm list read from firmware; SafeGetAlarmClockSettings falls back to it when a
		/// fresh read throws, so it can be stale or null.
		/// </summary>
		private List<IntelSba.AlarmClockSettings> _alarmClockSettings;
		/// <summary>
		/// Prefix for firmware alarm clock names. GetTasksWakeSettings appends a counter starting
		/// at 0, and DisableAlarmClockSettings only touches names with this prefix.
		/// </summary>
		public readonly string HealthCenterAlarmClockName = "SBAHealth";
		/// <summary>
		/// Holds a severity per string key, mostly task name plus a message id; its State is the
		/// aggregate published with every status message.
		/// </summary>
		private readonly SeverityStateBookkeeper<string> _severityStateBookkeeper = new SeverityStateBookkeeper<string>();
		/// <summary>
		/// Tasks that must finish before the machine may go back to sleep. OnPowerEvent and
		/// TasksUpdateEvent also lock on this object.
		/// </summary>
		private IEnumerable<Task> _runningTasks = new List<Task>();
		private readonly object _syncObject = new object();
		private readonly TimeSpan _fwRetryTimeout = TimeSpan.FromSeconds(20);
		/// <summary>
		/// Taken around every write to _severityStateBookkeeper.
		/// </summary>
		private readonly object SeverityLock = new object ();

		#endregion

		/// <summary>
		/// MEF supplies the exported dependencies; nothing runs here, so no task exists until
		/// HealthCenterStart.
		/// </summary>
		[ImportingConstructor]
		public HealthCenter(HealthCenterData data, IMessages messages, ILogger logger, IServiceCredentials serviceCredentials, IPowerManagement powerManagement, IServiceData serviceData, IsvHealthCenterData isvHealthCenterData)
		{
			_data = data;
			_messages = messages;
			_logger = logger;
			_serviceCredentials = serviceCredentials;
			_powerManagement = powerManagement;
			_serviceData = serviceData;
			_isvHealthCenterData = isvHealthCenterData;
		}

		/// <summary>
		/// Persisted status; SetAlarmClock sets Configured, HealthCenterStart may set Unconfigured,
		/// and Unconfigure sets Unknown.
		/// </summary>
		public TaskStatus ConfigurationStatus
		{
			get
			{
				return _data.ConfigurationStatus;
			}
		}

		#region IUnconfigure

		/// <summary>
		/// Does nothing; tasks are configured through ScheduelTask and SetAlarmClock.
		/// </summary>
		public void Configure()
		{
		}

		#endregion

		#region IService

		public override string Name
		{
			get { return LocalizedMessages.GetMessage(MessagesId.PCHealthAppName); }
		}

		/// <summary>
		/// Returns at once while the service is not configured, leaving _tasks empty so later calls
		/// find no tasks.
		/// </summary>
		public void HealthCenterStart()
		{
			if (!_serviceCredentials.ServiceConfigured)
			{
				return;
			}

			// Restores the severities saved by HealthCenterStop before any check runs, so
			// CheckTask sees warnings raised earlier and does not post them again.
			lock (SeverityLock)
			{
				foreach (var item in _data.SeverityStateBookkeeper)
				{
					_severityStateBookkeeper.Set(item.Key, item.Value.SeverityLevel, item.Value.Ignore);
				}
			}
			
            lock (_syncObject)
			{
				// Upgrade fixes rewrite _data.TasksData before tasks are built, so replaced
				// entries never become task objects.
				HandleUpgrade();

				// Clearing first keeps a repeated start from duplicating tasks.
				_tasks.Clear();

				foreach (var taskData in _data.TasksData)
				{
					var task = TasksFactory.GetTask(taskData, _logger);
					_tasks.Add(task);					
				}

				// Needs _tasks populated, as it works on the ServiceToolsTask objects in it.
				HandleUpdate();

				// A null status is handled like an automatic resume: the system is held awake and
				// the code decides from current task timing whether it should sleep again.
				OnPowerEvent(null);
                foreach (var task in _tasks)
                {
			    		// Each task is checked before its event is hooked up, then the watchers
			    		// are started so later changes arrive through TasksUpdateEvent.
			    		CheckTask(task.TaskData, task);
			    		task.TaskUpdateEvent += TasksUpdateEvent;
				        task.StartFileSystemWatcher();	
                    task.StartWatchingForUpdates();
				}
				
                // Unknown is the status Unconfigure leaves; only otherwise is the firmware alarm
                // list compared with the one the tasks need.
                if (_data.ConfigurationStatus != TaskStatus.Unknown)
				{
					_data.ConfigurationStatus = VerifyAlarmClockSettings() ? TaskStatus.Configured : TaskStatus.Unconfigured;
				}			
			}

			// A message with NA severity that carries the aggregated state, used here and
			// elsewhere to refresh the overall health level.
			_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, _severityStateBookkeeper.State);
		}

	    /// <summary>
	    /// Brings ServiceToolsTask entries in line with the current build. On 64-bit Windows a task
	    /// whose action no longer matches has the action rewritten; on any architecture a task
	    /// whose cache cleanup setting differs is rescheduled. Every service tool task then stores
	    /// a fresh signature, so a later CheckTaskSignature in CheckTask accepts the updated entry.
	    /// </summary>
	    private void HandleUpdate()
	    {
            if (WindowsVersion.Architecure == OsArchitecure.x64)
            {
                foreach (var serviceToolTask in _tasks.OfType<ServiceToolsTask>().Where(serviceToolTask => !serviceToolTask.IsActionConsistent))
                {
                    serviceToolTask.UpdateTaskAction();
                }
            }
	        foreach (var serviceToolTask in _tasks.OfType<ServiceToolsTask>())
	        {
	            if (!serviceToolTask.IsDeleteCacheConfigurationConsistent)
	            {
	                serviceToolTask.ScheduleTask();
	            }
	            serviceToolTask.UpdateTaskSignature();
	        }
	}

        /// <summary>
        /// Upgrade fixes for Windows 8 and later: Windows 10 and later take the Win10 replacement
        /// path, earlier versions the Win8 one, and backup tasks are then removed on WindowsBlue
        /// and later. On older versions the stored task list is left unchanged.
        /// </summary>
        private void HandleUpgrade()
        {
            if (WindowsVersion.Version >= WindowsVersion.Windows8)
            {
                if (WindowsVersion.Version >= WindowsVersion.Windows10)
                {
                    _logger.Verbose("Trying to replace previous task `Windiows automatic Maintainance` with new win10 task in SBA configuration");
                    ReplaceWindowsUpdateWithMaintenanceWin10();
                }
                else
                {
                    _logger.Verbose("Trying to replace previous task `Windiows automatic Maintainance` with new win8 task in SBA configuration");
                    ReplaceWindowsUpdateWithMaintenance();
                }
                RemoveBackUpFromWinBlueAndAbove();

            }
        }

        /// <summary>
        /// Turns a stored LibraryApi task into a WindowsTaskScheduler maintenance task that keeps
        /// its frequency, time and day. ScheduelTask adds the new entry to _data.TasksData, then
        /// the old entry is removed. With no LibraryApi entry nothing changes.
        /// </summary>
        private void ReplaceWindowsUpdateWithMaintenance()
        {
            var windowUpdateTask = _data.TasksData.Find(task => task.TaskType == TaskType.LibraryApi);

            // Need to upgrade only if configured on machine
            if (windowUpdateTask != null)
            {
                var windowsMaintananceTask = new TaskData
                {
                    TaskFrequency = windowUpdateTask.TaskFrequency,
                    TaskType = TaskType.WindowsTaskScheduler,
                    TimeOfDay = windowUpdateTask.TimeOfDay,
                    DayOfWeek = windowUpdateTask.DayOfWeek,
                    Guid = GlobalApplicationInfo.PcHealthWindowsMaintenanceGuid.ToString(),
                    Name = "Windows maintenance"
                };
                ScheduelTask(windowsMaintananceTask);
                _data.TasksData.Remove(windowUpdateTask);
            }
        }

        /// <summary>
        /// Same replacement as the Win8 path for a LibraryApi entry. Otherwise an existing
        /// WindowsTaskScheduler entry is rebuilt when its scheduler configuration does not match
        /// what this version expects.
        /// </summary>
        private void ReplaceWindowsUpdateWithMaintenanceWin10()
        {
            var windowUpdateTask = _data.TasksData.Find(task => task.TaskType == TaskType.LibraryApi);

            // Need to upgrade only if configured on machine
            if (windowUpdateTask != null)
            {
                _logger.Verbose("Upgraded from windows 7 and windows update task be deleted and replaced with WindowsMaintenance for win10");
                var windowsMaintananceTask = new TaskData
                {
                    TaskFrequency = windowUpdateTask.TaskFrequency,
                    TaskType = TaskType.WindowsTaskScheduler,
                    TimeOfDay = windowUpdateTask.TimeOfDay,
                    DayOfWeek = windowUpdateTask.DayOfWeek,
                    Guid = GlobalApplicationInfo.PcHealthWindowsMaintenanceGuid.ToString(),
                    Name = "Windows maintenance"
                };
                ScheduelTask(windowsMaintananceTask);
                _data.TasksData.Remove(windowUpdateTask);
                // Returning here skips the consistency check for the entry just created.
                return;
            }

			var windowsMaintananceTaskWin8 = _data.TasksData.Find(task => task.TaskType == TaskType.WindowsTaskScheduler);
            if (windowsMaintananceTaskWin8 != null)
            {
                // A temporary task object, built only to ask whether the scheduler entry matches
                // the stored data.
                var task = TasksFactory.GetTask(windowsMaintananceTaskWin8, _logger);
                if (!task.IsConfigurationConsistent)
                {
                    _logger.Verbose("Upgraded from windows 8 or 8.1 and WindowsMaintenance task and replaced with WindowsMaintenance for win10");
                    UpdateWindowsMaintenanceTask(windowsMaintananceTaskWin8);
                }
            }
        }

        /// <summary>
        /// The old entry is removed before scheduling, so _data.TasksData does not keep both while
        /// ScheduelTask adds the new one.
        /// </summary>
        private void UpdateWindowsMaintenanceTask(TaskData oldTask)
        {
            var windowsMaintananceTask = new TaskData
            {
                TaskFrequency = oldTask.TaskFrequency,
                TaskType = TaskType.WindowsTaskScheduler,
                TimeOfDay = oldTask.TimeOfDay,
                DayOfWeek = oldTask.DayOfWeek,
                Guid = GlobalApplicationInfo.PcHealthWindowsMaintenanceGuid.ToString(),
                Name = "Windows maintenance"
            };
            _data.TasksData.Remove(oldTask);
            ScheduelTask(windowsMaintananceTask);
        }

        /// <summary>
        /// With no backup entry Find returns null, and List.Remove(null) then just returns false.
        /// </summary>
        private void RemoveBackUpFromWinBlueAndAbove()
        {
            if (WindowsVersion.Version >= WindowsVersion.WindowsBlue)
            {
                var windowsBackupTask = _data.TasksData.Find(task => task.TaskType == TaskType.WindowsBackup);
                _data.TasksData.Remove(windowsBackupTask);
            }
        }

        #endregion

        #region IHealthCenter
        /// <summary>
        /// Builds a throwaway task object only to read its Enabled flag.
        /// </summary>
        public bool IsTaskEnabled(TaskData taskData)
		{
			var task = TasksFactory.GetTask(taskData, _logger);
			return task.Enabled;
		}

        /// <summary>
        /// Pushes the wanted alarm clocks to firmware again; exceptions from SetAlarmClock reach
        /// the caller.
        /// </summary>
        public void RepairHealthCenterSettings()
        {
            _logger.Verbose("Repairing health center settings...");
            SetAlarmClock();
        }

		/// <summary>
		/// Public callers get UI balloon messages; the import path uses the private overload with
		/// them off.
		/// </summary>
		public void ScheduelTask(TaskData taskData)
		{
			ScheduelTask(taskData, showBalloonMessages: true);
		}

		/// <summary>
		/// Under _syncObject, creates a task from taskData, replaces any matching existing task,
		/// schedules it, updates _tasks and _data.TasksData, saves and pushes alarm clocks. A
		/// Disabled frequency still schedules the task but leaves it out of both lists and clears
		/// its severities and messages. On success it clears error states and posts a success
		/// message; on failure it posts DataUpdateFails and rethrows, except during shutdown.
		/// </summary>
		private void ScheduelTask(TaskData taskData, bool showBalloonMessages)
		{
			// The destination decides whether the success and failure messages appear as UI
			// balloons.
			var alertDestination = showBalloonMessages ? AlertDestination.UI : AlertDestination.None;

			_logger.Info("Scheduling: " + taskData.Name + ", " + taskData.TaskType + ", " + taskData.TaskFrequency + ", " + taskData.TimeOfDay + ", " + taskData.DayOfWeek);

			if (_stopping)
			{
				_logger.Info("Service is stopping, cannot schedule a new task " + taskData.Name);
				return;
			}

			// Declared outside the try so the finally block can dispose the replaced task on both
			// paths.
			Task alreadyScheduledTask = null;
			try
			{
				Task task;
				lock (_syncObject)
				{
					task = TasksFactory.GetTask(taskData, _logger);

					//is a duplicate already exists we want to delete it
					//in order to prevent multiple items of an pc health task
					alreadyScheduledTask = GetScheduledTask(taskData);

				    // A WindowsTaskSchedulerTask under a different name is unscheduled under its
				    // old name before the new entry is registered; errors there are swallowed.
				    DeleteOldTaskIfNameDoesntMatch(taskData, alreadyScheduledTask);

				    task.ScheduleTask();

                    // A replacement keeps the original setting date, while a new task gets the
                    // current time and stores its signature. Example: a task first set on a Monday
                    // and edited on Friday keeps the Monday date.
                    var date = DateTime.Now;
                    if (alreadyScheduledTask != null)
                    {
                        date = alreadyScheduledTask.TaskSchedulingSettingDate;
                        _tasks.Remove(alreadyScheduledTask);
                        // The old data entry is found by the old task's name, so a renamed task
                        // has its previous entry removed.
                        _data.TasksData.Remove(_data.TasksData.Find(obj => obj.Name.Equals(alreadyScheduledTask.Name)));
                    }
                    else
				    {
				        task.SaveTaskSignDetails();
				    }

				    // Disabled tasks are not added back, so they drop out of _tasks and are no
				    // longer counted by GetTasksWakeSettings.
				    if (taskData.TaskFrequency != TaskFrequency.Disabled)
                    {
                        taskData.TaskSchedulingSettingDate = date;
                        task.TaskSchedulingSettingDate = date;
                        _tasks.Add(task);
						_data.TasksData.Add(taskData);
						task.TaskUpdateEvent += TasksUpdateEvent;
                        task.StartWatchingForUpdates();
				        task.StartFileSystemWatcher();
                    }
					else
					{
                        // Clear Severity
						lock (SeverityLock)
						{
							_severityStateBookkeeper.Set(taskData.Name + "UnsuccesfullTaskPeriodAlert", SeverityLevel.Normal);
							_severityStateBookkeeper.Set(taskData.Name + "UnsuccesfullTask", SeverityLevel.Normal);
						}
						
                        // Delete all relevant messages
						_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskIncomplete, taskData.Name);
						_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskMisconfiguration, taskData.Name);
						_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskInvalidConfiguration, taskData.Name);
						_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.TaskMisconfigurationMessage, taskData.Name);
					}

					// Saved before SetAlarmClock, so the new task list is stored even when the
					// alarm update throws afterwards.
					_serviceData.Save();
					
					SetAlarmClock();
				}
			}
			catch (SBAException exception)
			{
				// These two ids come from SetAlarmClock, which has already posted its own message
				// for them, so they are rethrown without DataUpdateFails.
				if (exception.EventId == MessagesId.NotSBAMSP || 
					exception.EventId == MessagesId.NoHwSupport)
				{
					throw;
				}

				_messages.AddMessageWithSubEvent(alertDestination, HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.DataUpdateFails, MessagesId.FatalError, 
                                   SeverityLevel.Critical, _severityStateBookkeeper.State, taskData.Name, taskData.Name, GlobalApplicationInfo.PcHealthAppName);
				throw;
			}
			catch (Exception exception)
			{
				_logger.Error(exception);
				// During shutdown the failure is only logged and the method returns without an
				// error message.
				if (_stopping)
				{
					_logger.Info("Service is stopping, cannot schedule a new task " + taskData.Name);
					return;
				}
				
				_messages.AddMessageWithSubEvent(alertDestination, HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.DataUpdateFails, MessagesId.FatalError, 
                                    SeverityLevel.Critical, _severityStateBookkeeper.State, taskData.Name, taskData.Name, GlobalApplicationInfo.PcHealthAppName);
				throw;
			}
			finally
			{
				// The replaced task object is disposed in the finally block whether or not
				// scheduling succeeded.
				if (alreadyScheduledTask!=null)
				{
					alreadyScheduledTask.Dispose();
				}
			}

            // Clear Severity
			lock (SeverityLock)
			{
				// Keys join the task name and the enum name, e.g. "Backup" +
				// HealthTaskMisconfiguration gives "BackupHealthTaskMisconfiguration"; CheckTask
				// and IgnoreMessage build the same keys.
				_severityStateBookkeeper.Set(taskData.Name + MessagesId.HealthTaskMisconfiguration, SeverityLevel.Normal);
				_severityStateBookkeeper.Set(taskData.Name + MessagesId.DataUpdateFails, SeverityLevel.Normal);
				_severityStateBookkeeper.Set(taskData.Name + MessagesId.TaskMisconfigurationMessage, SeverityLevel.Normal);
			}
			
            // Delete all relevant messages
			_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.DataUpdateFails, taskData.Name);
			_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.HealthTaskMisconfiguration, taskData.Name);
			_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.TaskMisconfigurationMessage, taskData.Name);
			_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.IssueInRepairingHealtCenter, taskData.Name);

            _messages.AddMessageWithSubEvent(alertDestination, HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.DataUpdateSucceeds, MessagesId.DataUpdateSucceedsDescription, SeverityLevel.Normal, _severityStateBookkeeper.State, taskData.Name, taskData.Name);
			
            // PC health backup tasks get an extra informational message after the success message.
            if (taskData.TaskType == TaskType.WindowsBackup && taskData.IsPcHealthTask)
			{
                _messages.AddMessage(alertDestination, HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.WindowsTaskScheduler, SeverityLevel.Normal, _severityStateBookkeeper.State, taskData.Name);
			}
		}

		/// <summary>
		/// Try to find a scheduled task that is equal to given task data.
		/// If taskData type is not a custom task, equality should be based on the task type, otherwise use name or guid.
		/// </summary>
		private Task GetScheduledTask(TaskData taskData)
		{
			// Tasks of one ISV application all share the application guid (see SetIsvTasksToRun),
			// so for those the guid is no match and only the name counts. Built-in task types are
			// limited to one task per type, so they match on TaskType alone. Example: a new
			// WindowsBackup entry replaces whichever WindowsBackup task exists, whatever its name.
			var isIsvTask = _isvHealthCenterData.TasksData.Any(isv => isv.Guid == taskData.Guid);
			return _tasks.Find(oldTask => 
				{
					switch (taskData.TaskType)
					{
						case TaskType.Custom:
						case TaskType.Isv:
							return oldTask.Name.Equals(taskData.Name, StringComparison.InvariantCultureIgnoreCase) ||
							       oldTask.TaskData != null && oldTask.TaskData.Guid == taskData.Guid && !isIsvTask;
						case TaskType.LibraryApi:
						case TaskType.ServiceTool:
						case TaskType.WindowsBackup:
						case TaskType.WindowsTaskScheduler:
							return oldTask.TaskType.Equals(taskData.TaskType);
						default:
							// Any other task type throws ArgumentOutOfRangeException, which
							// ScheduelTask reports as DataUpdateFails.
							throw new ArgumentOutOfRangeException();
					}
				});
		}

		/// <summary>
		/// Any failure while unscheduling is swallowed so that scheduling the new entry can go on.
		/// </summary>
		private static void DeleteOldTaskIfNameDoesntMatch(TaskData taskData, Task alreadyScheduledTask)
		{
		    try
		    {
		        if (alreadyScheduledTask != null && alreadyScheduledTask is WindowsTaskSchedulerTask && !taskData.Name.Equals(alreadyScheduledTask.Name))
		        {
		            (alreadyScheduledTask as WindowsTaskSchedulerTask).UnScheduleTask();	
		        }
		    }
		    catch(Exception)
		    {
		
		    }
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while tasks are added
		/// or removed.
		/// </summary>
		public List<Task> EnumerateTasks()
		{
			lock(_syncObject)
			{
				return _tasks.ToList();
			}
		}

		#endregion
		#region IOnTimeChange

		/// <summary>
		/// Moving the clock shifts next run times, so every task is checked again and alarm clocks
		/// are recomputed. Errors are logged and not rethrown, and nothing happens while the
		/// service is unconfigured.
		/// </summary>
		public void OnTimeChange(object sender, EventArgs e)
		{
			try
			{
				if (!_serviceCredentials.ServiceConfigured)
				{
					return;
				}

				_logger.Verbose("OnTimeChange");
				lock(_syncObject)
				{
					foreach (var task in _tasks)
					{
						CheckTask(task.TaskData, task);
					}

					SetAlarmClock();
				}
			}
			catch (Exception exception)
			{
				_logger.Error(exception);
			}
		}

		#endregion

		/// <summary>
		/// Returns true when every wanted wake setting is found in firmware, using
		/// AlarmClockSettingsComparer, which also accepts an alarm already moved on by one
		/// interval. No tasks means true. On a mismatch it sets a warning, posts a message with a
		/// repair option and logs both lists; on a match it clears that warning.
		/// </summary>
		private bool VerifyAlarmClockSettings()
		{
			if (_tasks.Count == 0)
			{
				return true;
			}

			var tasksWakeSettings = GetTasksWakeSettings();

			// If firmware cannot be read and there is no cached list, an empty list is used, so
			// any wanted setting counts as missing.
			var fwAlarmClockSettings = SafeGetAlarmClockSettings ?? new List<IntelSba.AlarmClockSettings>();
			if (!tasksWakeSettings.ToList().All(alarmSettings => fwAlarmClockSettings.Contains(alarmSettings, new AlarmClockSettingsComparer())))
			{
				lock (SeverityLock)
				{
					_severityStateBookkeeper.Set(string.Format(LocalizedMessages.GetMessage(MessagesId.ServiceAlarmClockSettingsInvalid), GlobalApplicationInfo.PcHealthAppName), SeverityLevel.Warning);
				}

				_messages.AddMessageWithRepairOption(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.AlarmClockWrongConfiguration,
				                                     MessagesId.ServiceAlarmClockSettingsInvalid, SeverityLevel.Warning, _severityStateBookkeeper.State,
				                                     MessagesId.ServiceAlarmClockSettingsInvalid.ToString(), MessagesId.HealthCenterWillMonitorTasksRisk, GlobalApplicationInfo.PcHealthAppName);
				_logger.Verbose("Service Alarm Clock Settings = [");
				foreach (var tasksWakeSetting in tasksWakeSettings.ToList())
				{
					if (tasksWakeSetting == null)
					{
						_logger.Verbose("Alarm clock is null");
						continue;
					}
					_logger.Verbose("Alarm clock id " + tasksWakeSetting.Name + " Next alarm time: " + tasksWakeSetting.NextAlarmTime + " interval " + tasksWakeSetting.AlarmInterval);
				}
				_logger.Verbose("]");

				_logger.Verbose("Alarm Clock Settings = [");
				foreach (var fwAlarmClockSetting in fwAlarmClockSettings)
				{
					if (fwAlarmClockSetting == null)
					{
						_logger.Verbose("Alarm clock is null");
						continue;
					}
					_logger.Verbose("Alarm clock id " + fwAlarmClockSetting.Name + " Next alarm time: " + fwAlarmClockSetting.NextAlarmTime + " interval " + fwAlarmClockSetting.AlarmInterval);
				}
				_logger.Verbose("]");

				return false;
			}

			// A match clears the alarm-clock warning left by an earlier failed check.
			_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.AlarmClockWrongConfiguration, MessagesId.ServiceAlarmClockSettingsInvalid.ToString());
            lock (SeverityLock)
            {
                _severityStateBookkeeper.Set(string.Format(LocalizedMessages.GetMessage(MessagesId.ServiceAlarmClockSettingsInvalid), GlobalApplicationInfo.PcHealthAppName), SeverityLevel.NA);
            }
			return true;
		}

		private void ValidateIntegrationMode()
		{
			_serviceCredentials.ValidateIntegrationMode();
		}

		/// <summary>
		/// Checks the integration mode, disables this service's firmware alarm clocks that are no
		/// longer wanted, then creates or updates each wanted setting and stops at the first
		/// failure. On success it clears the alarm warnings and marks the configuration Configured.
		/// An SBAException in Undetectable or Unsupported mode posts NotSBAMSP or NoHwSupport; any
		/// other exception raises UnableToCreateOrUpdatePCHealthAlarmClock to Critical. Every
		/// failure is rethrown.
		/// </summary>
		private void SetAlarmClock()
		{
			try
			{
				ValidateIntegrationMode();

				//Force alarm clock win api to refresh
				TimeZoneInfo.ClearCachedData();

				var fwCredentials = _serviceCredentials.Credentials.FwCredentials;
				// Forces the AlarmClockSettings getter below to read firmware again.
				_refreshAlarmClockSettings = true;

				// Names in firmware minus names now wanted. Example: firmware has SBAHealth0 and
				// SBAHealth1 but the tasks now share one time of day, so only SBAHealth0 is wanted
				// and SBAHealth1 is disabled.
				var alarmClocksToDisable = AlarmClockSettings.Select(settings => settings.Name).Except(GetTasksWakeSettings().Select(settings => settings.Name)).ToList();

				// Disable health center's alarm clocks if needed
				// need to send ALL tasksWakeSettings even if some are already configured.
				// otherwise fw will think we want to remove the existing one
				DisableAlarmClockSettings(alarmClocksToDisable);

				// Every wanted setting is sent, not just the changed ones, so firmware ends up
				// holding the full set.
				foreach (var alarmSetting in GetTasksWakeSettings())
				{
					_logger.Log(LoggingLevel.Verbose, "CreateOrUpdateAlarmClockSettings {0}: {1} {2}", alarmSetting.Name, alarmSetting.NextAlarmTime, alarmSetting.AlarmInterval);
					var status = SbaFwManager.CreateOrUpdateAlarmClockSettings(fwCredentials, alarmSetting);
					if (status != IntelSba.Status.Success)
					{
						throw new SBAException(MessagesId.CannotCreateOrUpdatePCHealthAlarmClock, status);
					}
				}

				_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.AlarmClockWrongConfiguration, MessagesId.ServiceAlarmClockSettingsInvalid.ToString());
				_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.AlarmClockWrongConfiguration, MessagesId.ServiceAlarmClockSettingsInvalid.ToString());
		        lock (SeverityLock)
		        {
                    _severityStateBookkeeper.Set(MessagesId.UnableToCreateOrUpdatePCHealthAlarmClock.ToString(), SeverityLevel.Normal);
                    _severityStateBookkeeper.Set(string.Format(LocalizedMessages.GetMessage(MessagesId.ServiceAlarmClockSettingsInvalid), GlobalApplicationInfo.PcHealthAppName), SeverityLevel.NA);
		        }
                _messages.AddMessageWithNoUiAlert(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, _severityStateBookkeeper.State);
			}
			catch (SBAException exception)
			{
				_logger.Error(exception);
				MessagesId messageId;
				switch (_serviceCredentials.IntegrationMode)
				{
					case IntegrationMode.Undetectable:
						messageId = MessagesId.NotSBAMSP;
						break;
					case IntegrationMode.Unsupported:
						messageId = MessagesId.NoHwSupport;
						break;
					default:
						throw;
				}
				_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, messageId, MessagesId.UnknownError, SeverityLevel.Critical, _severityStateBookkeeper.State);
				throw;
			}
			catch (Exception exception)
			{
				_logger.Error(exception);
                lock (SeverityLock)
                {
                    _severityStateBookkeeper.Set(MessagesId.UnableToCreateOrUpdatePCHealthAlarmClock.ToString(), SeverityLevel.Critical);
                }
                _messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnableToCreateOrUpdatePCHealthAlarmClock, MessagesId.UnknownError, SeverityLevel.Critical, _severityStateBookkeeper.State);
				throw;
			}

			// Reached only when no exception was thrown above.
			_data.ConfigurationStatus = TaskStatus.Configured;
		}

		/// <summary>
		/// Get tasks' wake settings as FW AlarmClockSetting
		/// </summary>
		/// <returns>at most two alarm clock settings</returns>
		private IEnumerable<IntelSba.AlarmClockSettings> GetTasksWakeSettings()
		{
			// Cap on the number of settings returned; a third distinct time of day gets no wake
			// alarm.
			const int alarmClocksToTake = 2;
			int alarmClockId = 0;

			//Force alarm clock win api to refresh
			TimeZoneInfo.ClearCachedData();

			// Only tasks whose scheduler entry matches their data count. Tasks are grouped by time
			// of day and each group gives one setting from its earliest wake time, using that
			// task's interval. Names are numbered in group order from 0 on each call. Example: two
			// tasks at 02:00 and one at 03:00 give SBAHealth0 for 02:00 and SBAHealth1 for 03:00.
			var alarmClocks = _tasks.Where(task => task.IsConfigurationConsistent)
				.GroupBy(task => task.TimeOfDay)
				//Combine subsequent days to one setting.
				//For example, if one task on TuWe and the other on WeThr, the combined setting will be TuWeThr.
				//This has done to save alarm clocks since we have limited amount of them.
				.Select(group =>
				{
					var minimalNextSchedule = group.Min(t => NextScheduleToNextAlarmClock(t));
					var task = group.First(t => NextScheduleToNextAlarmClock(t) == minimalNextSchedule);
            var alarmInterval = new IntelSba.AlarmInterval(task.NextScheduleInterval, 0, 0);                
            var nextAlarmTime = NextScheduleToNextAlarmClock(task);
                return new IntelSba.AlarmClockSettings(nextAlarmTime, alarmInterval, HealthCenterAlarmClockName + alarmClockId++);
				});

			// ToList runs the lazy Select once, so the counter inside it numbers each group
			// exactly once.
			return alarmClocks.Take(alarmClocksToTake).ToList();
		}

		/// <summary>
		/// Wake time in UTC, lead time before the task's next run. Example: next run 02:00 UTC
		/// gives 01:55; if now is 01:58 that has passed, so one interval is added, and a 7-day
		/// interval gives 01:55 a week later. The returned DateTime holds UTC clock time.
		/// </summary>
		private static DateTime NextScheduleToNextAlarmClock(Task t)
		{
			var nextTimeFromNow = new DateTimeOffset(t.NextTimeScheduled);
			var timeToWakeUpTask = nextTimeFromNow.ToUniversalTime().Subtract(MinutesToWakeMachineBeforeFirstTask);
            var ret = timeToWakeUpTask <= DateTimeOffset.Now.ToUniversalTime() ? timeToWakeUpTask.AddDays(t.NextScheduleInterval) : timeToWakeUpTask;
			return ret.DateTime;
		}

		/// <summary>
		/// Runs when a task reports a change. It compares the task with the values last reported,
		/// pushes alarm clocks again when a task comes back from disabled, updates ignore flags,
		/// stores the new reported values and decides about power. It then checks the task and
		/// publishes the state if anything changed. Exceptions are logged as critical and not
		/// rethrown.
		/// </summary>
		private void TasksUpdateEvent(string name)
		{
			try
			{
				new RevertToSelfContext();
				bool shouldReportChange = false;
				lock (_runningTasks)
				{						
					var task = _tasks.Find(obj => obj.Name.Equals(name));
					if (task == null)
                        return;

                    var state = task.State;
				// Computed before the Reported fields are overwritten below, since those are the
				// values it compares against.
				shouldReportChange = task.NextTimeScheduled != task.ReportedNextTimeScheduled || task.LastTimeTaskRun != task.ReportedLastTimeTaskRun || state != task.ReportedState;
                 
                if (!state.HasFlag(TaskStatus.DisabledByUserOrAdmin) && task.ReportedState.HasFlag(TaskStatus.DisabledByUserOrAdmin))
                {
                        //if state updated from disabled to enabled rescehdule task for CS to set machine to wake from sleep
                        SetAlarmClock();
                }

                // SetIgnore reads ReportedState, so it has to run before ReportedState is updated.
                SetIgnore(state, task);

				_logger.Verbose("TasksUpdateEvent: " + name + " _needToGoToSleep: " + _needToGoToSleep);
					task.ReportedNextTimeScheduled = task.NextTimeScheduled;
					task.ReportedLastTimeTaskRun = task.LastTimeTaskRun;
                    task.ReportedState = task.State;

					// On a PCH platform the system is held awake while any task is running and
					// released when none is.
					if (PlatformFeatureManager.Instance.HasFeature(PlatformFeature.PchPlatform))
					{
						_runningTasks = _tasks.Where(t => t.Running).ToList();
						_logger.Verbose("These tasks should run:");
						_runningTasks.ToList().ForEach(t => _logger.Verbose(t.Name + ": Next time the task will run: " + t.NextTimeScheduled));
						_logger.Verbose("TasksUpdateEvent/CS: " + name + " checking if there are more tasks");
						_logger.Verbose("Current task: " + task.Name);
						_logger.Verbose("Current task should run at: " + task.NextTimeScheduled);
						_logger.Verbose("Is current task running: " + task.Running);
						_logger.Verbose("Time before task will run: " + (task.NextTimeScheduled - DateTime.Now));

						if (!_runningTasks.Any() && !task.Running)
						{
							// combined platform, nothing more to do now - we can put the machine to sleep and enable the alarm clocks
							_logger.Verbose("Returning to regular power policy since task is no longer running and there are no more running tasks");
							_powerManagement.SetSystemRequiredMode(ApplicationId, false);
						}
						else
						{
							_logger.Verbose("Keeping task alive since there are more running tasks or the current task is still running");
							_powerManagement.SetSystemRequiredMode(ApplicationId, true);
						}
					}
					else if (_needToGoToSleep)
					{
						// Non-PCH path, used only after a wake meant to end in sleep. A task
						// leaves _runningTasks once it is not running and its next run is more
						// than the lead time away; when the list is empty the machine is suspended
						// with a 120-second delay and the flag is cleared.
						_logger.Verbose("TasksUpdateEvent: " + name + " checking if there are more tasks");
						_logger.Verbose("Task should run at: " + task.NextTimeScheduled);
						_logger.Verbose("Time before task will run: " + (task.NextTimeScheduled - DateTime.Now));
						// Example: a daily task that finished at 02:10 is next due tomorrow, far
						// beyond five minutes, and is not running, so it is removed from the list.
						if ((task.NextTimeScheduled - DateTime.Now) > MinutesToWakeMachineBeforeFirstTask && !task.Running)
						{
							_logger.Verbose("TasksUpdateEvent: " + name + " still pending or running");
                            _runningTasks = _runningTasks.Where(t => !t.Name.Equals(task.Name)).ToList();
						}

                        _logger.Verbose(_runningTasks.Count() + " tasks still run:");
                        _runningTasks.ToList().ForEach(t => _logger.Verbose(t.Name));

                        if (_runningTasks.Count() == 0)
						{
							// non combine platform, all required tasks run - Sleep!!!
							_logger.Verbose("Suspend + ClearAwayMode!");
							_powerManagement.Suspend(SecondsToSleepAfterOnPluggedIn, false);
							_powerManagement.SetSystemRequiredMode(ApplicationId, false);
							_needToGoToSleep = false;
						}
					}
				}

				// CheckTask runs under _syncObject after the _runningTasks lock has been released.
				lock (_syncObject)
				{
					CheckTask(name);
				}

				if (shouldReportChange)
				{
					_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, _severityStateBookkeeper.State);
				}

			}
			catch (Exception exception)
			{
				_logger.Critical(exception, string.Format(SupportInfo.UpdatePcHealthTaskFails, name));
			}
		}

		/// <summary>
		/// Clears ignore flags the user set. IgnoreFailure is reset when the task was and still is
		/// in InvalidConfiguration; IgnoreMisconfiguration is reset when a task reported
		/// Unconfigured now matches its scheduler entry.
		/// </summary>
		private static void SetIgnore(TaskStatus state, HealthCenterTaskBase task)
		{
			if (task.ReportedState.HasFlag(TaskStatus.InvalidConfiguration) && state.HasFlag(TaskStatus.InvalidConfiguration))
			{
				task.TaskData.IgnoreFailure = false;
			}
			if (task.ReportedState.HasFlag(TaskStatus.Unconfigured) && task.IsConfigurationConsistent)
			{
				task.TaskData.IgnoreMisconfiguration = false;
			}
		}

		/// <summary>
		/// Sets _stopping first so ScheduelTask and CheckTask refuse further work, copies the live
		/// severities into the persisted data for the next HealthCenterStart, then disposes the
		/// tasks.
		/// </summary>
		public void HealthCenterStop()
		{
			_logger.Verbose("HealthCenterService Stopping");
			_stopping = true;

			_data.SeverityStateBookkeeper.Clear();
			foreach (var state in _severityStateBookkeeper.States)
			{
				_data.SeverityStateBookkeeper.Add(new DataItem(state.Key, state.Value));
			}

			Dispose();
			_logger.Verbose("HealthCenterService Stopped");
		}

		/// <summary>
		/// Kind of the current resume; the first resume event after a suspend is kept, and Suspend
		/// resets it.
		/// </summary>
		private PowerBroadcastStatus? _wakePowerStatus = null;

		/// <summary>
		/// Returns true in every case, and exceptions are only logged. ResumeSuspend only records
		/// the resume kind. A null status or ResumeAutomatic holds the system awake, decides
		/// whether the machine should sleep again, collects the tasks due within the lead time and
		/// releases the hold when nothing is left to wait for. Suspend clears the stored resume
		/// kind.
		/// </summary>
		public bool OnPowerEvent(PowerBroadcastStatus? powerStatus)
		{
			try
			{
				// Any power event marks the cached firmware alarm list as stale.
				_refreshAlarmClockSettings = true;
				switch (powerStatus)
				{
					case PowerBroadcastStatus.ResumeSuspend:
						_logger.Verbose("PowerBroadcastStatus.ResumeSuspend");
						_wakePowerStatus = powerStatus;
						break;
					case null:
					case PowerBroadcastStatus.ResumeAutomatic:
						{
							lock (_syncObject)
							{
								// Keeps the first resume kind, so a ResumeAutomatic after a
								// ResumeSuspend does not overwrite it.
								if (!_wakePowerStatus.HasValue)
								{
									_wakePowerStatus = powerStatus;
								}

								_powerManagement.SetSystemRequiredMode(ApplicationId, true);

								lock (_runningTasks)
								{
									if (PlatformFeatureManager.Instance.HasFeature(PlatformFeature.PchPlatform))
									{
										// CS platform
										_logger.Verbose("cs platform");
										_needToGoToSleep = true;
									}
									else
									{
										// Off PCH platforms the machine goes back to sleep only if
										// an alarm clock woke it.
										_needToGoToSleep = MachineWokeFromAlarmClock;
									}

									_logger.Verbose("_needToGoToSleep: " + _needToGoToSleep);

									if (_needToGoToSleep)
									{
										_logger.Verbose("These tasks are scheduled:");
										if (_tasks != null)
										{
											_tasks.ForEach(t => _logger.Verbose(t.Name + ": Next time the task will run: " + t.NextTimeScheduled));
										}
										// Due means starting within the lead time or already
										// overdue, or running. Example: now 01:56 and a task at
										// 02:00 is 4 minutes away, which is at most 5, so it is
										// included.
										_runningTasks = _tasks.Where(t => (t.NextTimeScheduled - DateTime.Now <= MinutesToWakeMachineBeforeFirstTask) || t.Running).ToList();
										_logger.Verbose("These tasks should run:");
										_runningTasks.ToList().ForEach(t => _logger.Verbose(t.Name + ": Next time the task will run: " + t.NextTimeScheduled));
										// On PCH with nothing due the wake is treated as not
										// caused by tasks, so no return to sleep is planned.
										if (PlatformFeatureManager.Instance.HasFeature(PlatformFeature.PchPlatform) && _runningTasks.Count() == 0)
										{
											// assume the resume from sleep was for other purpose, then we're already in AC mode and the next event 
											// can be after we set _needToGoToSleep to false so no impact on behavior
											_needToGoToSleep = false;
										}
									}

									// The hold taken above is released unless there are tasks to
									// wait for.
									if (!_needToGoToSleep || _runningTasks == null || _runningTasks.Count() == 0)
									{
										_powerManagement.SetSystemRequiredMode(ApplicationId, false);
									}
								}
							}
							break;
						}
					case PowerBroadcastStatus.Suspend:
						_wakePowerStatus = null;
						break;
				}

				_logger.Verbose("_needToGoToSleep: " + _needToGoToSleep);
				_logger.Verbose("Exiting HC");
			}
			catch (Exception e)
			{
				_logger.Error(e);
			}

			return true;
		}

		/// <summary>
		/// Swallows any exception from the getter and returns the cached list, which is null before
		/// the first successful read.
		/// </summary>
		private List<IntelSba.AlarmClockSettings> SafeGetAlarmClockSettings
		{
			get
			{
				try
				{
					return AlarmClockSettings;
				}
				catch (Exception)
				{
					return _alarmClockSettings;
				}
			}
		}

		/// <summary>
		/// Runs ValidateIntegrationMode, then reads firmware only when a refresh is flagged or
		/// nothing is cached, and only if firmware credentials exist and are ready; otherwise it
		/// returns the cache, which may be null. A failed read raises a warning with a message and
		/// throws SBAException. A successful read clears that warning, caches the list and clears
		/// the refresh flag.
		/// </summary>
		private List<IntelSba.AlarmClockSettings> AlarmClockSettings
		{
			get
			{
				ValidateIntegrationMode();
				if (_refreshAlarmClockSettings || _alarmClockSettings == null)
				{
					if (_serviceCredentials.Credentials.FwCredentials != null && _serviceCredentials.Credentials.FwCredentials.Ready)
					{
						List<IntelSba.AlarmClockSettings> alarmClockSettings = null;
						var creds = _serviceCredentials.Credentials.FwCredentials;
						var status = SbaFwManager.GetAllAlarmClockSettings(creds, out alarmClockSettings);
						if (status != IntelSba.Status.Success || alarmClockSettings == null)
						{
							_logger.Error(string.Format(SupportInfo.GetAlarmClockSettingsWithError, status, status));
                            lock (SeverityLock)
                            {
                                _severityStateBookkeeper.Set(MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW.ToString(), SeverityLevel.Warning);
                            }
							_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.PCHealthAlarmClockSettingsUnavailable,
							                     MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW, SeverityLevel.Warning, _severityStateBookkeeper.State);
							throw new SBAException(MessagesId.CannotCreateOrUpdatePCHealthAlarmClock, status);
						}

						//Clear warning message
                        lock (SeverityLock)
                        {
                            _severityStateBookkeeper.Set(MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW.ToString(), SeverityLevel.NA);
                        }
						_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW);

						_alarmClockSettings = alarmClockSettings;
						_refreshAlarmClockSettings = false;
					}
				}

				return _alarmClockSettings;
			}
		}

		/// <summary>
		/// Each firmware alarm is checked at its next time and one interval earlier, the time it
		/// last fired after firmware moved it on. True if now is between 0 and 300 seconds after
		/// either. Example: next alarm 01:55 tomorrow with a 1-day interval gives 01:55 today; at
		/// 01:57 the delta is 120 seconds, so the result is true.
		/// </summary>
		private bool MachineWokeFromAlarmClock
		{
			get
			{
				if (SafeGetAlarmClockSettings == null)
				{
					return false;
				}
				var alarmClockSettings = SafeGetAlarmClockSettings;
				var utcNow = DateTime.Now.ToUniversalTime();

				var delta = from s in alarmClockSettings.SelectMany(s => new[] { s.NextAlarmTime, s.NextAlarmTime.AddDays(-s.AlarmInterval.Days) }) select utcNow.Subtract(s).TotalSeconds;
				var validDeltas = from s in delta where s > 0 && s < MinutesToWakeMachineBeforeFirstTask.TotalSeconds select s;

				return validDeltas.Count() > 0;
			}
		}

		/// <summary>
		/// Does nothing when the task object or its data entry cannot be found by name, or during
		/// shutdown.
		/// </summary>
		private void CheckTask(string name)
		{
			if (_stopping)
			{
				return;
			}

			var task = _tasks.Find(obj => obj.Name.Equals(name));
			var taskData = _data.TasksData.Find(obj => obj.Name.Equals(name));
			if (task != null && taskData != null)
			{
				CheckTask(taskData, task);
			}
		}

		/// <summary>
		/// Checks run in a fixed order. A failed signature check raises a warning once and returns;
		/// otherwise the scheduler entry is compared with the data, a configured state records the
		/// last success and resets flags, the Running flag raises or clears a warning, and
		/// InvalidConfiguration may raise a critical alert. DataUpdateFails is cleared each time,
		/// and the state is published only if the aggregate changed. Exceptions are logged, not
		/// rethrown.
		/// </summary>
		private void CheckTask(TaskData taskData, Task task)
		{
			try
			{
				if (task == null || taskData == null || _stopping)
				{
					return;
				}

				// Snapshot of the aggregate, compared at the end to decide whether to publish.
				var currentState = _severityStateBookkeeper.State;

				var state = task.State;

				if (!task.CheckTaskSignature() && !_stopping)
				{
					// Only the first detection pushes alarm clocks and posts the message; later
					// calls see Warning already set and return quietly.
					if (_severityStateBookkeeper.Get(taskData.Name + MessagesId.TaskMisconfigurationMessage) != SeverityLevel.Warning)
					{
						SetAlarmClock();
						_messages.AddMessageWithSubEvent(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.TaskMisconfigurationMessage, MessagesId.UnknownError, SeverityLevel.Warning, 
                                            _severityStateBookkeeper.State, taskData.Name, taskData.Name);

						lock (SeverityLock)
						{
							_severityStateBookkeeper.Set(taskData.Name + MessagesId.TaskMisconfigurationMessage, SeverityLevel.Warning);
						}
					}
					return;
				}

				//Clear Invalid Security Configuration messages, assume all ok
				lock (SeverityLock)
				{
					_severityStateBookkeeper.Set(taskData.Name + MessagesId.TaskMisconfigurationMessage, SeverityLevel.Normal);
				}
				_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.TaskMisconfigurationMessage, taskData.Name);

			    if (!task.IsConfigurationConsistent)
			    {
                    if (!_stopping)
                    {
                        // Watching is paused while the missing scheduler entry is created as
                        // disabled, then resumed.
                        task.StopWatchingForUpdates();
                        task.CreateAsDisabledIfTaskNotExist();
                        task.StartWatchingForUpdates();
                        // The critical message is posted once per episode; the Normal set in the
                        // consistent branch re-arms it.
                        if (_severityStateBookkeeper.Get(taskData.Name + MessagesId.HealthTaskMisconfiguration) != SeverityLevel.Critical)
                        {
                            lock (SeverityLock)
                            {
                                _severityStateBookkeeper.Set(taskData.Name + MessagesId.HealthTaskMisconfiguration, SeverityLevel.Critical);
                            }
                            _messages.AddMessageWithRepairOption(HealthCenterImpl.ApplicationId, 
                                                                 GlobalApplicationInfo.PcHealthAppName,
                                                                 MessagesId.HealthTaskMisconfiguration, 
                                                                 MessagesId.FatalError, 
                                                                 SeverityLevel.Critical, 
                                                                 _severityStateBookkeeper.State, 
                                                                 taskData.Name, 
                                                                 MessagesId.HealthCenterWillMonitorTasksRisk, 
                                                                 taskData.Name, 
                                                                 GlobalApplicationInfo.PcHealthAppName);
                        }
                    }
			    }
			    else
			    {
                    lock (SeverityLock)
                    {
                        _severityStateBookkeeper.Set(taskData.Name + MessagesId.HealthTaskMisconfiguration, SeverityLevel.Normal);
                    }
					_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.HealthTaskMisconfiguration, taskData.Name);
					_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskMisconfiguration, taskData.Name);
				}

                if (state.HasFlag(TaskStatus.Configured))
				{
					// Only a later run time replaces the stored value, so it never moves
					// backwards.
					if (task.LastTimeTaskRun > taskData.LastKnownSuccesfullRun)
					{
						taskData.LastKnownSuccesfullRun = task.LastTimeTaskRun;
					}

					_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskIncomplete, taskData.Name);
					_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.HealthTaskIncomplete, taskData.Name);
					taskData.LastUnsucesfullWarning = DateTime.MinValue;
					taskData.TaskFailedErrorMessageWasSent = false;
					task.IgnoreFailure = false;
					task.IgnoreIncomplete = false;
				    task.TaskData.IgnoreMisconfiguration = false;
				}

				if (state.HasFlag(TaskStatus.Running))
				{
					// Raised when the key is below Warning, or again when the user chose to ignore
					// it and the task failed once more.
					if (_severityStateBookkeeper.Get(taskData.Name + "UnsuccesfullTask") < SeverityLevel.Warning || (taskData.IgnoreIncomplete && task.TaskFailedAgain))
					{
						lock (SeverityLock)
						{
							_severityStateBookkeeper.Set(taskData.Name + "UnsuccesfullTask", SeverityLevel.Warning);
						}
						_messages.AddMessageWithRepairOption(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.HealthTaskInvalidConfiguration, MessagesId.UnknownError, 
						                                    SeverityLevel.Warning, _severityStateBookkeeper.State, taskData.Name, MessagesId.HealthTaskWillNotRun, taskData.Name);
						task.IgnoreIncomplete = false;
					}
				}

				// Leaving the Running state clears both the message and its severity key.
				if (!state.HasFlag(TaskStatus.Running))
				{
					_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskInvalidConfiguration, taskData.Name);
					_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.HealthTaskInvalidConfiguration, taskData.Name);
					task.IgnoreIncomplete = false;
					lock (SeverityLock)
					{
						_severityStateBookkeeper.Set(taskData.Name + "UnsuccesfullTask", SeverityLevel.Normal);
					}
				}

				if (state.HasFlag(TaskStatus.InvalidConfiguration) && !_stopping)
				{
					_logger.Verbose(string.Format("Last time {0} ran successfully: {1}.", task.Name, taskData.LastKnownSuccesfullRun));
					if (task.IsLogMessageForErrorRequired)
					{
						lock (SeverityLock)
						{
							_severityStateBookkeeper.Set(taskData.Name + "UnsuccesfullTaskPeriodAlert", SeverityLevel.Critical);
						}
						task.TaskData.IgnoreIncomplete = false;
						task.TaskData.IgnoreFailure = false;
						_messages.AddMessageWithRepairOption(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.HealthTaskIncomplete, MessagesId.HealthTaskNotCompletedInTime, 
						                                    SeverityLevel.Critical, _severityStateBookkeeper.State, taskData.Name, MessagesId.HealthTaskWillNotRun, taskData.Name, task.TimeFromLastSuccessfulRun, task.LastError);
						_messages.DeleteMessage(HealthCenterImpl.ApplicationId, MessagesId.HealthTaskInvalidConfiguration, taskData.Name);
						taskData.TaskFailedErrorMessageWasSent = true;
						// Remembers that the failure alert was sent and when.
						taskData.LastUnsucesfullWarning = DateTime.Now.AddSeconds(1);
					}
				}
				else
				{
					lock (SeverityLock)
					{
						_severityStateBookkeeper.Set(taskData.Name + "UnsuccesfullTaskPeriodAlert", SeverityLevel.Normal);
					}
				}

				lock (SeverityLock)
				{
					_severityStateBookkeeper.Set(taskData.Name + MessagesId.DataUpdateFails, SeverityLevel.Normal);
				}
				_messages.ClearAllMessagesOfType(GlobalApplicationInfo.PcHealthGuid, MessagesId.DataUpdateFails, taskData.Name);

				// Publishing only on change avoids a status message for every check that found
				// nothing new.
				if (currentState != _severityStateBookkeeper.State)
				{
					_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, _severityStateBookkeeper.State);
				}
			}
			catch (Exception exception)
			{
				// During shutdown an extra info line marks the error as expected; the exception is
				// logged either way.
				if (_stopping)
				{
					_logger.Info("Exception while stopping -- ignore");
				}
				_logger.Error(exception);
			}
		}

		#region IStoppable

		/// <summary>
		/// Order matters: the names of wanted alarm clocks are read while _tasks still holds the
		/// tasks, since GetTasksWakeSettings works from it. Each task is then scheduled as
		/// disabled, the lists are cleared, those firmware alarms are disabled, the power scheme is
		/// reverted, the data is saved and the scheduler folder is removed. With no tasks, the
		/// alarm steps are skipped.
		/// </summary>
		public void Unconfigure()
		{
			_data.ConfigurationStatus = TaskStatus.Unknown;
			if (_tasks.Count > 0)
			{
				var alarmClocksToDisable = GetTasksWakeSettings().Select(settings => settings.Name).ToList();
				foreach (var task in _tasks)
				{
					task.TaskData.TaskFrequency = TaskFrequency.Disabled;
					task.ScheduleTask();
				}
				_tasks.Clear();

				DisableAlarmClockSettings(alarmClocksToDisable);
			}

			_data.TasksData.Clear();

			_powerManagement.ForceRevertPowerSchemeSettings();
			_serviceData.Save();

            RemoveTasksFolder(_logger);
		}

		/// <summary>
		/// Static entry for the installer path. Returns true when firmware still reports itself
		/// configured (nothing is removed) or when the scheduler folder was removed, and false when
		/// the firmware query fails, the removal fails or anything throws.
		/// </summary>
		public static bool UnconfigureWhenMachineUnprovisioned()
		{
			var logger = SbaLogger.Instance;
		    try
		    {
                logger.Init("IntelSBAInstaller");
		        logger.Info("in UnconfigureWhenMachineUnprovisioned in PC health");
                // Initial value only; IsFwConfigured overwrites it through the out parameter.
                var isFrameworkConfigured = true;
                var status = SbaFwManager.IsFwConfigured(out isFrameworkConfigured);
                if (status != IntelSba.Status.Success)
                {
                    // If this was an intentional operation, maintenance will run later
                    // If nobody calls the MSI anymore to unsbafy the machine, maintenance will run with the next boot.
                    return false;
                }
		        if (isFrameworkConfigured)
		            return true;
		        logger.Info("in UnconfigureWhenMachineUnprovisioned in PC health  - FW is not configured ");

                return RemoveTasksFolder(logger);
		    }
            catch (Exception ex)
            {
                logger.Info("exception in UnconfigureWhenMachineUnprovisioned in PC Health r -ex = " + ex.ToString());
                return false;
            }
		}

        /// <summary>
        /// Pushes alarm clocks again and only logs failures, so a caller never sees an exception
        /// from here.
        /// </summary>
        public void Recover()
        {
            try
            {
                SetAlarmClock();
            }
            catch (Exception ex)
            {
                SbaLogger.Instance.Info("exception in Recover: " + ex.ToString());
            }
        }

        /// <summary>
        /// Deletes every task in the product's Task Scheduler folder, then the folder itself. A
        /// failure on one task is logged and the loop goes on; the method returns false only if
        /// connecting, opening a folder or deleting the folder throws.
        /// </summary>
        private static bool RemoveTasksFolder(ILogger logger)
        {
            logger.Info("RemoveTasksFolder removing tasks and folder ");
            try
            {
                var schedulerService = new TaskSchedulerClass();
                // All null arguments connect to the local Task Scheduler with the current
                // credentials.
                schedulerService.Connect(null, null, null, null);
                var folder = schedulerService.GetFolder(@"\Intel(R) Small Business Advantage");

                // Flag 1 includes hidden tasks in the enumeration, so they are deleted too.
                var tasks = folder.GetTasks(1);

                foreach (IRegisteredTask task in tasks)
                {
                    try
                    {
                        folder.DeleteTask(task.Name, 0);

                    }
                    catch (Exception logEx)
                    {
                        logger.Info("exception in UnconfigureWhenMachineUnprovisioned in PC Health r -ex = " + logEx.ToString());
                    }
                }
                var rootFolder = schedulerService.GetFolder(@"\");
                rootFolder.DeleteFolder("Intel(R) Small Business Advantage", 0);
            }
            catch (Exception ex)
            {
                logger.Info("exception in UnconfigureWhenMachineUnprovisioned in PC Health r -ex = " + ex.ToString());
                return false;
            }
            return true;
        }

		/// <summary>
		/// Skipped in Unsupported or Undetectable mode. Reads the current firmware list and
		/// disables only names that were requested, exist there and start with the prefix. Example:
		/// request SBAHealth1 and OtherAlarm when firmware holds SBAHealth0 and SBAHealth1, and
		/// only SBAHealth1 is disabled. Failures are logged as warnings, never thrown.
		/// </summary>
		private void DisableAlarmClockSettings(IEnumerable<string> alarmClocksToDisable)
		{
			if ((this._serviceCredentials.IntegrationMode == IntegrationMode.Unsupported)
				|| (this._serviceCredentials.IntegrationMode == IntegrationMode.Undetectable))
			{
				_logger.Warning("Failed to disable alarm clocks: invalid integration mode");
				return;
			}
			
            var fwCredentials = this._serviceCredentials.Credentials.FwCredentials;
			List<IntelSba.AlarmClockSettings> alarmList;
			var status = SbaFwManager.GetAllAlarmClockSettings(fwCredentials, out alarmList);
			if (status != IntelSba.Status.Success)
			{
				_logger.Log(LoggingLevel.Warning, "Failed to disable alarm clocks: Failed to get all alarm clocks: {0}", status);
				return;
			}

			var toDisable =
				alarmClocksToDisable
				.Where(name => alarmList.Exists(alarmClockSettings => alarmClockSettings.Name.StartsWith(HealthCenterAlarmClockName) && alarmClockSettings.Name == name));

			foreach (var name in toDisable)
			{
				status = SbaFwManager.DisableAlarmClockSettings(fwCredentials, name);
				if (status != IntelSba.Status.Success)
				{
					_logger.Log(LoggingLevel.Warning, "Failed to disable alarm clock setting {0}: {1}", name, status);
				}
			}
		}

		#endregion

		#region ISeverityLevel

		/// <summary>
		/// Aggregate severity over every bookkeeper key, ignored keys included as the bookkeeper
		/// treats them.
		/// </summary>
		public SeverityLevel SeverityLevel
		{
			get { return this._severityStateBookkeeper.State; }
		}

		/// <summary>
		/// Turns the raw values from the caller into an SbaMessage, with casts for the severities
		/// and a parsed guid; the message text is left empty.
		/// </summary>
		public void IgnoreMessage(string applicationId, string applicationName, int applicationSeverityLevel, int eventId, int eventSeverityLevel, string eventTitle, string message, string eventSubId, bool ignore)
		{
			IgnoreMessage(new SbaMessage{
                                    ApplicationName = applicationName, 
                                    ApplicationId = new Guid(applicationId), 
                                    EventTitle = eventTitle, 
                                    Message = string.Empty, 
                                    EventId = eventId, 
                                    EventSeverityLevel = (SeverityLevel)eventSeverityLevel, 
                                    ApplicationSeverityLevel = (SeverityLevel)applicationSeverityLevel, 
                                    EventSubId = eventSubId 
                                }, ignore);
		}

		/// <summary>
		/// Only Warning or Critical messages of this application are handled. The message id is
		/// mapped to the bookkeeper key that raised it, and task ignore flags are updated where one
		/// applies. The key is ignored or restored only when its stored severity equals the
		/// message's severity, then the state is published. Example: HealthTaskIncomplete for
		/// "Backup" maps to "BackupUnsuccesfullTaskPeriodAlert" and sets the task's IgnoreFailure.
		/// </summary>
		private void IgnoreMessage(SbaMessage sbaMessage, bool ignore)
		{
			// Check if this message belongs to this module
			if (sbaMessage.ApplicationId == HealthCenterImpl.ApplicationId)
			{
				var maxSeverityLevel = SeverityLevel.NA;

				// Check known IDs. if the getting it breaks something in the future it's simply a wrong/weak mapping
				if (sbaMessage.EventSeverityLevel == SeverityLevel.Critical || sbaMessage.EventSeverityLevel == SeverityLevel.Warning)
				{
					String stateMapping = null;
					switch ((MessagesId)sbaMessage.EventId)
					{
						case MessagesId.HealthTaskMisconfiguration:
							stateMapping = sbaMessage.EventSubId + MessagesId.HealthTaskMisconfiguration;
							this.IgnoreTaskState(sbaMessage.EventSubId, ignore, TaskStatus.Unconfigured);
							break;
						case MessagesId.DataUpdateFails:
							stateMapping = sbaMessage.EventSubId + MessagesId.DataUpdateFails;
							break;
						case MessagesId.TaskMisconfigurationMessage:
							stateMapping = sbaMessage.EventSubId + MessagesId.TaskMisconfigurationMessage;
							break;
						case MessagesId.HealthTaskIncomplete:
							IgnoreTaskState(sbaMessage.EventSubId, ignore, TaskStatus.InvalidConfiguration);
							stateMapping = sbaMessage.EventSubId + "UnsuccesfullTaskPeriodAlert";
							break;
						case MessagesId.PCHealthAlarmClockSettingsUnavailable:
						case MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW:
							stateMapping = MessagesId.UnableToGetPCHealthAlarmClockSettingsFromFW.ToString();
							break;
						case MessagesId.AlarmClockWrongConfiguration:
							stateMapping = string.Format(LocalizedMessages.GetMessage(MessagesId.ServiceAlarmClockSettingsInvalid), GlobalApplicationInfo.PcHealthAppName);
							break;
						case MessagesId.UnableToCreateOrUpdatePCHealthAlarmClock:
							stateMapping = MessagesId.UnableToCreateOrUpdatePCHealthAlarmClock.ToString();
							break;
                        case MessagesId.HealthTaskInvalidConfiguration:
                            IgnoreTaskState(sbaMessage.EventSubId, ignore, TaskStatus.Running);
                            stateMapping = sbaMessage.EventSubId + "UnsuccesfullTask";
					        break;
					}

					// Unmapped ids leave the state alone and publish nothing.
					if (stateMapping != null)
					{
						maxSeverityLevel = _severityStateBookkeeper.Get(stateMapping);

						if (maxSeverityLevel == sbaMessage.EventSeverityLevel)
						{
							_severityStateBookkeeper.Ignore(stateMapping, ignore);
						}

						this._messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, this._severityStateBookkeeper.State);
					}
				}
			}
		}

	    /// <summary>
	    /// Maps a status to its ignore flag: Unconfigured to IgnoreMisconfiguration,
	    /// InvalidConfiguration to IgnoreFailure, Running to IgnoreIncomplete. The data is saved
	    /// even when no task has that name.
	    /// </summary>
	    private void IgnoreTaskState(string taskName, bool ignore, TaskStatus status)
		{
			var relevantTask = _tasks.FirstOrDefault(task => task.Name == taskName);
			if (relevantTask != null)
			{
                if (status == TaskStatus.Unconfigured)
                {
                    relevantTask.TaskData.IgnoreMisconfiguration = ignore;
                }
                if (status == TaskStatus.InvalidConfiguration)
                {
                    relevantTask.IgnoreFailure = ignore;
                }
                if (status == TaskStatus.Running)
                {
				    relevantTask.IgnoreIncomplete = ignore;
                }
			}

			_serviceData.Save();
		}

		/// <summary>
		/// Runs under RevertToSelfContext, which is disposed on exit. The alarm-clock message
		/// pushes alarms again. Task messages reschedule the task if its scheduler entry does not
		/// match, and incomplete or invalid ones also rerun it. Failures post
		/// IssueInRepairingHealtCenter warnings; other ids do nothing.
		/// </summary>
		public void Repair(MessagesId eventid, string eventSubId)
		{
			using (new RevertToSelfContext())
			{
				_logger.Verbose("Repairing health center...");
				if (eventid == MessagesId.AlarmClockWrongConfiguration)
				{
					RepairHealthCenterSettings();
					return;
				}

				switch (eventid)
				{
					case MessagesId.HealthTaskMisconfiguration:
					case MessagesId.HealthTaskIncomplete:
					case MessagesId.HealthTaskInvalidConfiguration:
						var task = _tasks.FirstOrDefault(t => t.Name == eventSubId);
						if (task == null)
						{
							return;
						}

						try
						{
							if (!task.IsConfigurationConsistent)
							{
								ScheduelTask(task.TaskData);
							}
						}
						catch (Exception exception)
						{
							_logger.Error("Failed to reschedule task");
							_logger.Error(exception);
							_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.IssueInRepairingHealtCenter, MessagesId.UnableToRepireHealthTask, SeverityLevel.Warning, _severityStateBookkeeper.State, eventSubId);
						}

						if (eventid == MessagesId.HealthTaskIncomplete || eventid == MessagesId.HealthTaskInvalidConfiguration)
						{
							_logger.Verbose(string.Format("Rerunning task {0}", task.Name));
							if (!task.Run())
							{
								_messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.IssueInRepairingHealtCenter, MessagesId.UnableToRepireSpecificIssue, SeverityLevel.Warning, _severityStateBookkeeper.State, eventSubId);
							}
						}
						break;
				}
			}
		}
		#endregion
        
        /// <summary>
        /// The data list is copied first because each ScheduelTask call with Disabled removes the
        /// task from _tasks. Every task with the application guid is disabled; errors are logged
        /// and stop the loop.
        /// </summary>
        public void UnregisterIsvApplication(string appGuid)
        {
            try
            {
                var tasksToDisable = _tasks.Where(isvTask => isvTask.TaskData.Guid == appGuid).Select(t => t.TaskData).ToList();
                foreach (var task in tasksToDisable)
                {
                    task.TaskFrequency = TaskFrequency.Disabled;
                    ScheduelTask(task);
                }
                _messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, _severityStateBookkeeper.State);
            }
            catch (Exception exp)
            {
                _logger.Error("Failed to unregister isv health center task");
                _logger.Error(exp);
            }
        }

        /// <summary>
        /// ISV tasks take the time of day of the first PC health task; with none, only the state is
        /// published.
        /// </summary>
        public void RegisterIsvApplication(Guid guid)
        {
            var timeOfDay = GetScheduleTimeOfDay();
            RegisterIsvApplication(guid, timeOfDay);
        }

        private void RegisterIsvApplication(Guid guid, TimeSpan timeOfDay)
        {
            if (timeOfDay == TimeSpan.MinValue)
            {
                _messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, _severityStateBookkeeper.State);
                return;
            }
            SetIsvTasksToRun(guid, timeOfDay);
            _messages.AddMessage(HealthCenterImpl.ApplicationId, GlobalApplicationInfo.PcHealthAppName, MessagesId.UnknownError, MessagesId.UnknownError, SeverityLevel.NA, _severityStateBookkeeper.State);
        }

        /// <summary>
        /// The time is read before unregistering, because ISV tasks are stored as PC health tasks
        /// and may be the ones GetScheduleTimeOfDay finds.
        /// </summary>
        public void UpdateIsvRegistration(string appGuid)
        {
            var timeOfDay = GetScheduleTimeOfDay();
            UnregisterIsvApplication(appGuid);
            RegisterIsvApplication(new Guid(appGuid), timeOfDay);
        }

        /// <summary>
        /// Builds Custom PC health tasks from the ISV data for this guid, with Monday as the day
        /// and the given time of day, and schedules them one by one. ScheduelTask takes _syncObject
        /// again, which works because C# locks are re-entrant on the same thread. The first failure
        /// is logged and stops the remaining tasks.
        /// </summary>
        private void SetIsvTasksToRun(Guid guid, TimeSpan timeOfDay)
        {
            lock (_syncObject)
            {
                try
                {
                    var tasksToSchedule = _isvHealthCenterData.TasksData.Where(task => task.Guid == guid.ToString()).Select(task =>
                        new TaskData
                            {
                                Guid = guid.ToString(),
                                Name = task.Name,
                                TaskType = TaskType.Custom,
                                TaskFrequency = task.TaskFrequency,
                                IsPcHealthTask = true,
                                ExecutionCommandArguments = task.ExecutionCommandArguments,
                                ExecutionCommand = task.ExecutionCommandPath,
                                DayOfWeek = DayOfWeek.Monday,
                                TimeOfDay = timeOfDay
                            });
                    foreach (var task in tasksToSchedule)
                    {
                        ScheduelTask(task);
                    }
                }
                catch (Exception exp)
                {
                    _logger.Error("an error occur while trying to set isv tasks to run.");
                    _logger.Error(exp);
                }
            }
        }

        /// <summary>
        /// TimeSpan.MinValue marks that no PC health task exists, which RegisterIsvApplication
        /// checks.
        /// </summary>
        private TimeSpan GetScheduleTimeOfDay()
        {
            var pcHealthTask = _tasks.Where(t => t.IsPcHealthTask).FirstOrDefault();
            if (pcHealthTask == null)
            {
                return TimeSpan.MinValue;
            }
            return pcHealthTask.TimeOfDay;
        }

        #region IExporterImporter

        public Guid ApplicationId
        {
            get
            {
                return HealthCenterImpl.ApplicationId;
            }
        }

        /// <summary>
        /// Reports the application as configured whenever any task data is stored.
        /// </summary>
        public ExpImpAppStatus StatusDetails
        {
            get
            {
                return new ExpImpAppStatus { Name = Name, IsConfigured = _data.TasksData != null && _data.TasksData.Count > 0 };
            }
        }

        /// <summary>
        /// Exports only the schedule and command fields; dates, ignore flags and signatures stay
        /// local.
        /// </summary>
        public object ExportData()
        {
            return _data.TasksData.Select(task => new BaseTaskData
                                                  {
                                                      DayOfMonth = task.DayOfMonth,
                                                      DayOfWeek = task.DayOfWeek,
                                                      ExecutionCommand = task.ExecutionCommand,
                                                      ExecutionCommandArguments = task.ExecutionCommandArguments,
                                                      Guid = task.Guid,
                                                      IsPcHealthTask = task.IsPcHealthTask,
                                                      Name = task.Name,
                                                      TaskFrequency = task.TaskFrequency,
                                                      TaskType = task.TaskType,
                                                      TimeOfDay = task.TimeOfDay,
                                                      TimeOfDayHour = task.TimeOfDayHour,
                                                      TimeOfDayMinute = task.TimeOfDayMinute
                                                  }).ToList();
        }

        /// <summary>
        /// Imports only tasks that match an entry in the local signature list in currentData[0];
        /// with no current data nothing is scheduled. Entries unsupported on this Windows version
        /// are dropped, and custom tasks need an existing executable. Disabled tasks are skipped
        /// and the rest are scheduled without balloons. Any exception returns the localized
        /// FatalError text; success returns an empty string.
        /// </summary>
        public string ImportData(object data, SecureString key, string[] currentData)
        {
            if (data == null)
            {
                _logger.Warning("Import Health Cenetr - data is null");
                return string.Empty;
            }

            try
            {
                var fetchedTasks = data as List<BaseTaskData>;
                if (fetchedTasks == null)
                {
                    return string.Empty;
                }

                // Remove unsupported windows update, maintenance and backup tasks from list
                fetchedTasks.Remove((WindowsVersion.Version > WindowsVersion.Windows7)
                                    ? fetchedTasks.Find(task => task.TaskType == TaskType.LibraryApi)
                                    : fetchedTasks.Find(task => task.TaskType == TaskType.WindowsTaskScheduler));
                
                if (WindowsVersion.Version > WindowsVersion.Windows8)
                {
                    // Each Remove drops only the first matching entry; a missing one gives null,
                    // and Remove just returns false.
                    fetchedTasks.Remove(fetchedTasks.Find(task => task.TaskType == TaskType.WindowsBackup));
                }

                var currentPcHealthTasks = fetchedTasks.Select(task => new TaskData
                {
                    DayOfMonth = task.DayOfMonth,
                    DayOfWeek = task.DayOfWeek,
                    ExecutionCommand = task.ExecutionCommand,
                    ExecutionCommandArguments = task.ExecutionCommandArguments,
                    Guid = task.Guid,
                    IsPcHealthTask = task.IsPcHealthTask,
                    Name = task.Name,
                    TaskFrequency = task.TaskFrequency,
                    TaskType = task.TaskType,
                    TimeOfDay = task.TimeOfDay,
                    TimeOfDayHour = task.TimeOfDayHour,
                    TimeOfDayMinute = task.TimeOfDayMinute
                }).ToList();

                var newTaskList = new List<TaskData>();
                if (currentData != null && currentData.Length > 0 && currentData[0] != null)
                {
                    var tasksSerializedSignatures = StringSerializer.DeserializeObject<List<HealthCenterConfigurationItem>>(currentData[0]);
                    if (tasksSerializedSignatures != null && tasksSerializedSignatures.Count() > 0)
                    {
                        foreach (var task in currentPcHealthTasks)
                        {
                            if (tasksSerializedSignatures.Exists(t => t.Guid.Equals(task.Guid) || t.Name.Equals(task.Name, StringComparison.CurrentCultureIgnoreCase)))
                            {
                                // A name match is preferred over a guid match; the local guid and
                                // command path then replace the imported ones.
                                var matchedTaskSignature = tasksSerializedSignatures.FirstOrDefault(t => t.Name.Equals(task.Name, StringComparison.CurrentCultureIgnoreCase)) ?? tasksSerializedSignatures.First(t => t.Guid.Equals(task.Guid));
                                task.Guid = matchedTaskSignature.Guid.ToString();
                                task.ExecutionCommand = matchedTaskSignature.ExecutionCommandPath;
                                newTaskList.Add(task);
                            }
                        }
                    }
                }

                IntPtr oldValue;
                // WOW64 file system redirection is turned off only for the File.Exists check and
                // restored right after.
                WindowsRedirectionHelper.Wow64DisableWow64FsRedirection(out oldValue);
                var pcHealthTasks = newTaskList.Where(tsk => tsk.IsPcHealthTask && ((tsk.TaskType != TaskType.Custom) || File.Exists(Environment.ExpandEnvironmentVariables(tsk.ExecutionCommand)))).ToList();
                WindowsRedirectionHelper.Wow64RevertWow64FsRedirection(oldValue);

                foreach (var task in pcHealthTasks)
                {
					var taskItem = TasksFactory.GetTask(task, _logger);
					// Tasks reporting themselves disabled are logged and skipped.
					if (!taskItem.Enabled)
					{
						_logger.SupportInfo("Import Health Cenetr -  " + task.ExecutionCommand + " task is disabled. It will not be schecduled.");
						continue;
					}
                    ScheduelTask(task, false);
                }
            }
            catch (Exception)
            {
                return LocalizedMessages.GetMessage(MessagesId.FatalError);
            }

            return string.Empty;
        }

	    public string CanImportData(object data)
	    {
	        if (data == null)
	        {
	            return string.Empty;
	        }

	        var fetchedTasks = data as List<BaseTaskData>;
	        if (fetchedTasks == null)
	        {
	            return string.Empty;
	        }

	        // These types are backed by Task Scheduler, so that service has to be started before
	        // an import can schedule them.
	        bool containsServices = fetchedTasks.Any(t => t.TaskType == TaskType.ServiceTool || t.TaskType == TaskType.Isv || t.TaskType == TaskType.WindowsTaskScheduler || t.TaskType == TaskType.Custom);
            if (containsServices && !WindowsServiceAPIs.StartService(WindowsServiceAPIs.TaskSchedulerServiceName, 1))
            {
                return LocalizedMessages.GetMessage(MessagesId.StartServicesFailedImport);
            }
	        return string.Empty;
	    }

	    /// <summary>
	    /// Null or an empty task list gives None; any other object, even one that is not a task
	    /// list, gives Valid.
	    /// </summary>
	    public ExpImpProfileStatus CheckData(object data)
	    {
	        if (data == null)
	        {
	            _logger.Warning("Import Health Cenetr - data is null");
	            return ExpImpProfileStatus.None;
	        }

	        var fetchedTasks = data as List<BaseTaskData>;
	        if (fetchedTasks != null && fetchedTasks.Count == 0)
	        {
	            return ExpImpProfileStatus.None;
	        }
	        return ExpImpProfileStatus.Valid;
	    }

	    #endregion

		/// <summary>
		/// Disposes each task object; _tasks itself is not cleared.
		/// </summary>
		public void Dispose()
		{
			foreach (var task in _tasks)
			{
				task.Dispose();
			}
		}

		/// <summary>
		/// Matches firmware alarms against wanted ones while tolerating one interval of drift. Two
		/// settings are equal when their interval days match and their next times are equal or the
		/// first is exactly one interval after the second. Example: 01:55 Monday with a 1-day
		/// interval equals 01:55 Tuesday when Tuesday's setting is x.
		/// </summary>
		private class AlarmClockSettingsComparer : IEqualityComparer<IntelSba.AlarmClockSettings>
		{
			public bool Equals(IntelSba.AlarmClockSettings x, IntelSba.AlarmClockSettings y)
			{
				if (ReferenceEquals(x, y))
				{
					return true;
				}

				if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
				{
					return false;
				}

				return x.AlarmInterval.Days == y.AlarmInterval.Days &&
				       (x.NextAlarmTime.Equals(y.NextAlarmTime) || x.NextAlarmTime.Equals(y.NextAlarmTime.AddDays(y.AlarmInterval.Days)));
			}

			/// <summary>
			/// Combines the interval days with the next alarm time; null hashes to 0.
			/// </summary>
			public int GetHashCode(IntelSba.AlarmClockSettings settings)
			{
				if (ReferenceEquals(settings, null))
				{
					return 0;
				}

				return settings.AlarmInterval.Days ^ settings.NextAlarmTime.GetHashCode();
			}
		}
	}
}
