/*
 * Gives each test a fresh ServiceHost over its own temporary folder, builds it only after
 * ProgramData, SystemRoot and the task script are in place, and lets the tests drive it through
 * text commands. The helpers then read what the host leaves behind: printed text, messages, power
 * requests, registered tasks, task files and firmware alarm clocks. Environment variables belong
 * to the whole process, so the assembly attribute below turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.SBA.Common;
using Intel.SBA.Common.Contracts;
using Intel.SBA.PCHealthCenter.Common;
using Intel.SBA.ServiceManager;
using IntelSba;
using TaskScheduler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCHealthSvc.Tests
{
	/// <summary>PC Health Center composed by the host, over its own data and task folders</summary>
	public abstract class HostTest : IDisposable
	{
		/// <summary>
		/// Static, so it is fixed once, when the class is first used, and every test shares it;
		/// e.g. tests begun at 09:30 all schedule at 21:30.
		/// </summary>
		protected static readonly string Later = DateTime.Now.AddHours(12).ToString("HH:mm");
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder and its own
		/// host.
		/// </summary>
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), "PCHealthTests", Guid.NewGuid().ToString("N"));
		protected readonly ServiceHost Host;
		private readonly StringWriter _output = new StringWriter();
		/// <summary>
		/// Writes reach _output through this synchronized wrapper; Text locks the same object so
		/// that reading never interleaves with a write.
		/// </summary>
		private readonly TextWriter _writer;

		protected HostTest()
		{
			Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Folder, "ProgramData"));
			Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Folder, "Windows"));
			// Cleared because a test sets it to false, and the setting outlives that test.
			Environment.SetEnvironmentVariable("SBA_FW_PROVISIONED", null);
			Directory.CreateDirectory(Folder);
			// The script reads its exit code from the file code on every run, so ExitCode changes
			// the next result without touching the task; e.g. after ExitCode(1) the next run exits
			// 1.
			File.WriteAllText(Program, "#!/bin/sh\nexit $(cat " + Path.Combine(Folder, "code") + ")\n");
			File.SetUnixFileMode(Program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			ExitCode(0);
			_writer = TextWriter.Synchronized(_output);
			Host = new ServiceHost(_writer);
		}

		/// <summary>The program of the tasks: it exits with the code that ExitCode sets</summary>
		protected string Program
		{
			get { return Path.Combine(Folder, "task.sh"); }
		}

		protected string Text
		{
			get
			{
				lock (_writer)
				{
					return _output.ToString();
				}
			}
		}

		protected IHealthCenter HealthCenter
		{
			get { return Host.Get<IHealthCenter>(); }
		}

		protected List<string> PowerRequests
		{
			get
			{
				lock (Host.PowerManagement.Requests)
				{
					return Host.PowerManagement.Requests.ToList();
				}
			}
		}

		protected void ExitCode(int code)
		{
			File.WriteAllText(Path.Combine(Folder, "code"), code.ToString());
		}

		/// <summary>
		/// Builds e.g. "schedule Cleanup Custom Daily 21:30 - …/task.sh"; day stays "-" unless a
		/// weekly test passes one such as Sunday.
		/// </summary>
		protected void Schedule(string name, string frequency = "Daily", string day = "-")
		{
			Host.Execute(string.Join(" ", "schedule", name, "Custom", frequency, Later, day, Program));
		}

		/// <summary>Starts with a task whose run failed</summary>
		protected void StartWithAFailedRun()
		{
			Host.Execute("start");
			Schedule("Cleanup");
			ExitCode(1);
			Host.Execute("run Cleanup");
			// The failure message only appears after the run has ended, so this polls instead of
			// asserting at once.
			WaitFor(() => Message(MessagesId.HealthTaskInvalidConfiguration, "Cleanup") != null);
		}

		protected HealthCenterTaskBase Task(string name)
		{
			return HealthCenter.EnumerateTasks().Single(task => task.Name == name);
		}

		protected string TaskFile(string name)
		{
			return Path.Combine(Folder, "Windows", "System32", "Tasks", "Intel(R) Small Business Advantage", name);
		}

		protected IRegisteredTask Registered(string name)
		{
			var scheduler = new TaskSchedulerClass();
			scheduler.Connect(null, null, null, null);
			return scheduler.GetFolder(@"\Intel(R) Small Business Advantage").GetTask(name);
		}

		protected List<AlarmClockSettings> AlarmClocks()
		{
			List<AlarmClockSettings> alarmClocks;
			Assert.Equal(Status.Success, SbaFwManagerFactory.Instance.GetAllAlarmClockSettings(Host.ServiceCredentials.Credentials.FwCredentials, out alarmClocks));
			return alarmClocks;
		}

		protected Message Message(MessagesId eventId, string eventSubId)
		{
			return Host.Messages.Current.FirstOrDefault(message => message.EventId == eventId && message.EventSubId == eventSubId);
		}

		/// <summary>
		/// Tries up to 150 times, 100 ms apart (about 15 seconds), then asserts once more so that a
		/// timeout fails the test.
		/// </summary>
		protected static void WaitFor(Func<bool> condition)
		{
			for (var tries = 0; tries < 150 && !condition(); tries++)
			{
				Thread.Sleep(100);
			}
			Assert.True(condition());
		}

		public void Dispose()
		{
			Host.Dispose();
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
				// a run that ended late still writes its record; the temp folder keeps it
			}
		}
	}
}
