/*
 * Runs each job of the health center end to end. A test starts the host and schedules or loads
 * tasks, then issues commands such as run, repair, ignore, export or unconfigure. It then checks
 * the task list, the scheduler's registered tasks, the firmware alarm clocks, the messages, the
 * power requests and the printed text. Results that arrive after a run ends are awaited with
 * WaitFor; the rest are asserted as soon as the command returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.SBA.Common;
using Intel.SBA.ConfigurationData;
using Intel.SBA.ServiceManager;
using Intel.SBA.ServiceManager.Common.Contracts;
using Intel.SBA.Utils;
using IntelSba;
using Xunit;

namespace PCHealthSvc.Tests
{
	/// <summary>One test for each job of PC Health Center, run through the host's commands</summary>
	public class JobTests : HostTest
	{
		[Fact]
		public void StartLoadsUpgradesAndChecksTheSavedTasks()
		{
			// Written before start, so start has to take these three tasks from the file that Save
			// writes.
			var data = new ServiceData();
			data.HealthCenterData.ConfigurationStatus = TaskStatus.Configured;
			data.HealthCenterData.TasksData.Add(new TaskData { Name = "Windows update", TaskType = TaskType.LibraryApi, TaskFrequency = TaskFrequency.Weekly, TimeOfDay = TimeSpan.Parse(Later), IsPcHealthTask = true });
			data.HealthCenterData.TasksData.Add(new TaskData { Name = "Windows backup", TaskType = TaskType.WindowsBackup, TaskFrequency = TaskFrequency.Weekly, TimeOfDay = TimeSpan.Parse(Later) });
			data.HealthCenterData.TasksData.Add(new TaskData { Name = "Cleanup", TaskType = TaskType.Custom, TaskFrequency = TaskFrequency.Daily, ExecutionCommand = Program, TaskSchedulingSettingDate = DateTime.Now });
			data.Save();

			Host.Execute("start");

			// The two Windows entries are not expected by their saved names; only one task named
			// Windows maintenance is expected to stand for them, next to Cleanup.
			Assert.Equal(new[] { "Cleanup", "Windows maintenance" }, HealthCenter.EnumerateTasks().Select(task => task.Name).OrderBy(name => name));
			Assert.Equal(TaskType.WindowsTaskScheduler, Task("Windows maintenance").TaskType);
			Assert.True(Task("Windows maintenance").IsConfigurationConsistent);
			// Cleanup is expected in the scheduler but disabled, and reported with a Critical
			// misconfiguration message.
			Assert.False(Registered("Cleanup").Enabled);
			Assert.Equal(SeverityLevel.Critical, Message(MessagesId.HealthTaskMisconfiguration, "Cleanup").Severity);
			Assert.Equal(TaskStatus.Configured, HealthCenter.ConfigurationStatus);
			Assert.Equal("SBAHealth0", AlarmClocks().Single().Name);
		}

		[Fact]
		public void ScheduleRescheduleAndDisableATaskAndTheAlarmClockFollows()
		{
			Host.Execute("start");
			Schedule("Cleanup");
			// A daily task gives a one-day alarm interval; the weekly one below gives seven.
			Assert.Equal(1, AlarmClocks().Single().AlarmInterval.Days);

			Schedule("Cleanup", "Weekly", "Sunday");
			Assert.Contains("<Sunday />", Registered("Cleanup").Xml);
			Assert.Equal(7, AlarmClocks().Single().AlarmInterval.Days);
			// The alarm is expected five minutes before the next run, in UTC; e.g. a run at 21:30
			// local time gives an alarm at 21:25 local time, converted to UTC.
			Assert.Equal(Task("Cleanup").NextTimeScheduled.AddMinutes(-5).ToUniversalTime(), AlarmClocks().Single().NextAlarmTime);

			// Disabled is expected to drop the task from the list, disable the registered task and
			// remove every alarm clock.
			Schedule("Cleanup", "Disabled");
			Assert.Empty(HealthCenter.EnumerateTasks());
			Assert.False(Registered("Cleanup").Enabled);
			Assert.Empty(AlarmClocks());
		}

		[Fact]
		public void ListShowsTheTasksTheirStateAndTheConfiguration()
		{
			Host.Execute("start");
			Schedule("Cleanup");
			Host.Execute("run Cleanup");
			Host.Execute("list");

			Assert.Contains("configuration: Configured", Text);
			Assert.Contains("Cleanup: Custom, Daily at " + Later, Text);
			// Cleanup has just been run with exit code 0, so its state is expected to read
			// Configured.
			Assert.Contains("enabled True; state Configured;", Text);
			Assert.Contains("firmware alarm clocks: SBAHealth0", Text);
		}

		[Fact]
		public void WatchingReportsFailedAndSuccessfulRunsAndChangesInTheScheduler()
		{
			StartWithAFailedRun();
			// The failed run is expected to leave the Running flag on Cleanup.
			Assert.Equal(TaskStatus.Running, Task("Cleanup").State);

			ExitCode(0);
			Host.Execute("run Cleanup");
			WaitFor(() => Message(MessagesId.HealthTaskInvalidConfiguration, "Cleanup") == null);
			Assert.Equal(SeverityLevel.Normal, Host.Messages.ApplicationState);

			// The change is made in the scheduler behind the host's back, so the host is expected
			// to notice it by itself, hence WaitFor.
			Registered("Cleanup").Enabled = false;
			WaitFor(() => Message(MessagesId.HealthTaskMisconfiguration, "Cleanup") != null);
			Assert.True(Task("Cleanup").State.HasFlag(TaskStatus.DisabledByUserOrAdmin));
		}

		[Fact]
		public void WokenByTheAlarmClockThePcStaysAwakeWhileTasksRunThenSleeps()
		{
			var due = DateTime.Now.AddSeconds(70);
			// Moves due back to the start of its minute, so it lies between 10 and 70 seconds
			// ahead; e.g. at 10:00:20 it becomes 10:01:00, and the task sleeps 40 + 1 = 41
			// seconds.
			due = due.AddSeconds(-due.Second);
			Host.Execute("start");
			Host.Execute(string.Format("schedule Backup Custom Daily {0:HH:mm} - /bin/sleep {1}", due, (int)(due - DateTime.Now).TotalSeconds + 1));

			// A wake from sleep is expected to ask for the system to stay on before any task runs.
			Host.Execute("power ResumeAutomatic");
			Assert.Equal("system required on", PowerRequests.Last());

			Host.Execute("run Backup");
			WaitFor(() => PowerRequests.Contains("suspend in 120 s"));
			// Once the run ends, suspend in 120 s is expected, and the last request is expected to
			// release the system-required mode.
			Assert.Equal("system required off", PowerRequests.Last());
		}

		[Fact]
		public void TimeChangeSetsTheAlarmClocksAgain()
		{
			Host.Execute("start");
			Schedule("Cleanup");
			// The alarm clock is removed directly in the firmware so that only timechange can set
			// it again.
			SbaFwManagerFactory.Instance.DisableAlarmClockSettings(Host.ServiceCredentials.Credentials.FwCredentials, "SBAHealth0");

			Host.Execute("timechange");

			Assert.Equal(Task("Cleanup").NextTimeScheduled.AddMinutes(-5).ToUniversalTime(), AlarmClocks().Single().NextAlarmTime);
		}

		[Fact]
		public void RepairReschedulesAndRerunsATaskAndSetsTheAlarmClocks()
		{
			StartWithAFailedRun();
			Registered("Cleanup").Enabled = false;
			WaitFor(() => Message(MessagesId.HealthTaskMisconfiguration, "Cleanup") != null);
			ExitCode(0);

			// The repair is expected to clear both messages, the failed run and the disabled task,
			// and to enable the registered task again.
			Host.Execute("repair HealthTaskInvalidConfiguration Cleanup");
			WaitFor(() => Message(MessagesId.HealthTaskInvalidConfiguration, "Cleanup") == null);
			Assert.Null(Message(MessagesId.HealthTaskMisconfiguration, "Cleanup"));
			Assert.True(Registered("Cleanup").Enabled);

			Host.Execute("stop");
			SbaFwManagerFactory.Instance.DisableAlarmClockSettings(Host.ServiceCredentials.Credentials.FwCredentials, "SBAHealth0");
			Host.Execute("start");
			// The alarm clock that was removed while the host was stopped is expected to be
			// reported at start.
			Assert.NotNull(Message(MessagesId.AlarmClockWrongConfiguration, "ServiceAlarmClockSettingsInvalid"));
			Host.Execute("repair AlarmClockWrongConfiguration ServiceAlarmClockSettingsInvalid");
			Assert.Null(Message(MessagesId.AlarmClockWrongConfiguration, "ServiceAlarmClockSettingsInvalid"));
			Assert.Single(AlarmClocks());
		}

		[Fact]
		public void IgnoringAMessageLowersTheApplicationSeverity()
		{
			StartWithAFailedRun();
			Assert.Equal(SeverityLevel.Warning, Host.Get<IApplication>().SeverityLevel);

			// The arguments name the message, its level, the sub id and whether to ignore it.
			Host.Execute("ignore HealthTaskInvalidConfiguration Warning Cleanup true");

			Assert.Equal(SeverityLevel.Normal, Host.Get<IApplication>().SeverityLevel);
			Assert.Equal(SeverityLevel.Normal, Host.Messages.ApplicationState);
		}

		[Fact]
		public void IsvApplicationsRegisterUpdateAndUnregisterTheirTasks()
		{
			const string isv = "0d6c8a52-3d35-4a8e-9a41-1f6f0e6b7c11";
			Host.Execute("start");
			Schedule("Cleanup");
			Host.Execute("isvadd " + isv + " Scan Weekly " + Program);
			Host.Execute("isvregister " + isv);
			// A registered ISV task is expected to take the time of day of the task already
			// scheduled.
			Assert.Equal(Task("Cleanup").TimeOfDay, Task("Scan").TimeOfDay);
			Assert.True(Task("Scan").IsConfigurationConsistent);

			Host.Execute("isvadd " + isv + " Defrag Monthly " + Program);
			Host.Execute("isvupdate " + isv);
			Assert.Equal(new[] { "Cleanup", "Defrag", "Scan" }, HealthCenter.EnumerateTasks().Select(task => task.Name).OrderBy(name => name));

			Host.Execute("isvunregister " + isv);
			Assert.Equal("Cleanup", HealthCenter.EnumerateTasks().Single().Name);
			// Unregistering is expected to disable the registered Scan task, not only drop it from
			// the list.
			Assert.False(Registered("Scan").Enabled);
		}

		[Fact]
		public void ExportAndImportTheTaskSettingsOfTasksThisMachineHas()
		{
			var file = Path.Combine(Folder, "export.xml");
			Host.Execute("start");
			Schedule("Cleanup", "Weekly", "Sunday");
			Host.Execute("export " + file);
			Assert.Contains("exported 1 tasks; PC Health Center configured: True", Text);
			var exported = StringSerializer.DeserializeObject<List<BaseTaskData>>(File.ReadAllText(file));
			// Appended after the exported Cleanup entry, so exported[0] below is still Cleanup;
			// Elsewhere is not expected after the import.
			exported.Add(new BaseTaskData { Name = "Elsewhere", TaskType = TaskType.Custom, TaskFrequency = TaskFrequency.Daily, ExecutionCommand = Program, IsPcHealthTask = true, Guid = Guid.NewGuid().ToString() });
			File.WriteAllText(file, StringSerializer.SerializeObject(exported));
			Host.Execute("unconfigure");

			Host.Execute("import " + file);

			Assert.Contains("profile: Valid", Text);
			Assert.Contains("imported", Text);
			Assert.Equal(DayOfWeek.Sunday, HealthCenter.EnumerateTasks().Single().TaskData.DayOfWeek);
			Assert.True(Task("Cleanup").IsConfigurationConsistent);

			// Renamed, Cleanup is expected to come back under the new name on the next import.
			exported[0].Name = "Weekly cleanup";
			File.WriteAllText(file, StringSerializer.SerializeObject(exported));
			Host.Execute("unconfigure");
			Host.Execute("import " + file);
			Assert.True(Task("Weekly cleanup").IsConfigurationConsistent);
		}

		[Fact]
		public void UnconfigureRecoverAndCleanUpWhenUnprovisioned()
		{
			Host.Execute("start");
			Schedule("Cleanup");

			Host.Execute("unconfigure");
			Assert.False(File.Exists(TaskFile("Cleanup")));
			Assert.Empty(AlarmClocks());
			Assert.Empty(HealthCenter.EnumerateTasks());
			Assert.Equal(TaskStatus.Unknown, HealthCenter.ConfigurationStatus);
			// Unconfiguring is also expected to revert the power scheme.
			Assert.Contains("power scheme reverted", PowerRequests);

			Host.Execute("recover");
			Assert.Equal(TaskStatus.Configured, HealthCenter.ConfigurationStatus);

			Schedule("Cleanup");
			Host.Execute("stop");
			// Set only after stop; the constructor of the next test clears it again.
			Environment.SetEnvironmentVariable("SBA_FW_PROVISIONED", "false");
			Host.Execute("unprovisioned");
			Assert.False(Directory.Exists(Path.GetDirectoryName(TaskFile("Cleanup"))));
		}

		[Fact]
		public void StopKeepsTheSeverityStates()
		{
			StartWithAFailedRun();
			Host.Execute("ignore HealthTaskInvalidConfiguration Warning Cleanup true");

			Host.Execute("stop");
			// The key is the task name with the suffix UnsuccesfullTask; stop is expected to save
			// the level together with the ignore flag.
			var kept = ServiceData.Load().HealthCenterData.SeverityStateBookkeeper.Single(item => item.Key == "CleanupUnsuccesfullTask").Value;
			Assert.Equal(SeverityLevel.Warning, kept.SeverityLevel);
			Assert.True(kept.Ignore);

			Host.Execute("start");
			Assert.Equal(SeverityLevel.Normal, Host.Get<IApplication>().SeverityLevel);
		}
	}
}
