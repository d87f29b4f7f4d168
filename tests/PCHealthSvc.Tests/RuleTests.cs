/*
 * Checks the rules beneath the jobs: how the severity bookkeeper picks its state, how the next run
 * time and its interval follow the frequency, and how the host reports a task that has not run in
 * its period, a task whose registered program changed, and a firmware that refuses the alarm
 * clock. The first two build their objects directly; the others go through the host.
 */
using System;
using System.IO;
using Intel.SBA.Common;
using Intel.SBA.ConfigurationData;
using Intel.SBA.PCHealthCenter.Common;
using Intel.SBA.ServiceManager;
using Intel.SBA.Utils;
using Xunit;

namespace PCHealthSvc.Tests
{
	/// <summary>The rules that the jobs rest on</summary>
	public class RuleTests : HostTest
	{
		[Fact]
		public void TheStateIsTheHighestLevelNotIgnored()
		{
			var bookkeeper = new SeverityStateBookkeeper<string>();
			// An empty bookkeeper reports NA.
			Assert.Equal(SeverityLevel.NA, bookkeeper.State);
			bookkeeper.Set("failed", SeverityLevel.Critical);
			bookkeeper.Set("late", SeverityLevel.Warning);

			bookkeeper.Ignore("failed", true);
			Assert.Equal(SeverityLevel.Warning, bookkeeper.State);
			// Setting the same level again keeps the item ignored.
			bookkeeper.Set("failed", SeverityLevel.Critical);
			Assert.Equal(SeverityLevel.Warning, bookkeeper.State);

			// a level that changes is no longer ignored
			bookkeeper.Set("failed", SeverityLevel.Normal);
			bookkeeper.Set("failed", SeverityLevel.Critical);
			Assert.Equal(SeverityLevel.Critical, bookkeeper.State);
		}

		[Fact]
		public void NextTimeAndIntervalFollowTheFrequency()
		{
			var now = DateTime.Now;
			// Now cut down to its minute, e.g. 14:37:25 becomes 14:37:00, which is never later
			// than now, so the next daily run is tomorrow at 14:37.
			var passed = now.Date.AddHours(now.Hour).AddMinutes(now.Minute);
			var taskData = new TaskData { TaskFrequency = TaskFrequency.Daily, TimeOfDay = passed.TimeOfDay, DayOfWeek = now.DayOfWeek, DayOfMonth = 31 };
			var task = TasksFactory.GetTask(taskData, SbaLogger.Instance);
			Assert.Equal(passed.AddDays(1), task.NextTimeScheduled);
			Assert.Equal(1, task.NextScheduleInterval);

			// The task was made from taskData, and it is expected to follow changes made to
			// taskData afterwards.
			taskData.TaskFrequency = TaskFrequency.Weekly;
			Assert.Equal(passed.AddDays(7), task.NextTimeScheduled);
			Assert.Equal(7, task.NextScheduleInterval);

			// the 31st is the last day of a shorter month
			taskData.TaskFrequency = TaskFrequency.Monthly;
			var next = task.NextTimeScheduled;
			var after = next.AddMonths(1);
			Assert.Equal(DateTime.DaysInMonth(next.Year, next.Month), next.Day);
			// The interval is the length of the month after next; e.g. a run due on 30 April is
			// followed by one 31 days later, on 31 May.
			Assert.Equal(DateTime.DaysInMonth(after.Year, after.Month), task.NextScheduleInterval);
		}

		[Fact]
		public void ATaskWithNoSuccessfulRunInItsPeriodIsIncomplete()
		{
			Host.Execute("start");
			Schedule("Cleanup");
			// Stopped first, since stop saves the data and would otherwise overwrite the edit
			// below.
			Host.Execute("stop");
			var data = ServiceData.Load();
			// Cleanup is the only saved task, so it is TasksData[0]; ten days without a successful
			// run are expected to show as for 10 days.
			data.HealthCenterData.TasksData[0].TaskSchedulingSettingDate = DateTime.Now.AddDays(-10);
			data.Save();

			Host.Execute("start");

			var message = Message(MessagesId.HealthTaskIncomplete, "Cleanup");
			Assert.Equal(SeverityLevel.Critical, message.Severity);
			Assert.Contains("for 10 days", message.Text);
			Assert.True(Task("Cleanup").State.HasFlag(TaskStatus.InvalidConfiguration));
		}

		[Fact]
		public void ATaskWhoseRegisteredProgramChangedFailsItsSignature()
		{
			Host.Execute("start");
			Schedule("Cleanup");

			// Points the registered task at another program by editing its file directly, so the
			// host must find the change on its own.
			File.WriteAllText(TaskFile("Cleanup"), File.ReadAllText(TaskFile("Cleanup")).Replace(Program, "/bin/true"));

			WaitFor(() => Message(MessagesId.TaskMisconfigurationMessage, "Cleanup") != null);
			Assert.Equal(SeverityLevel.Warning, Host.Messages.ApplicationState);
		}

		[Fact]
		public void WhenTheFirmwareRefusesTheAlarmClockTheSettingsAreNotUpdated()
		{
			Host.Execute("start");
			Schedule("Cleanup");
			// Ready is the flag that the credentials set to true; clearing it makes the next alarm
			// clock update fail.
			Host.ServiceCredentials.Credentials.FwCredentials.Ready = false;

			Schedule("Cleanup", "Weekly", "Sunday");

			Assert.Equal(SeverityLevel.Critical, Message(MessagesId.DataUpdateFails, "Cleanup").Severity);
			Assert.Contains("error: " + LocalizedMessages.GetMessage(MessagesId.CannotCreateOrUpdatePCHealthAlarmClock), Text);
			Host.Execute("stop");
			Host.Execute("start");
			// After the failed update, a restart is expected to find the health center
			// unconfigured.
			Assert.Contains("started; configuration Unconfigured", Text);
		}
	}
}
