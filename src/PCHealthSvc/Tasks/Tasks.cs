/*
 * Builds the task object for a TaskData and defines how each kind of task finds the program it
 * runs. TasksFactory picks the class from TaskType. WindowsTaskSchedulerTask maps three Windows
 * task types to fixed programs under System32 and otherwise uses the command stored in the task
 * data. ServiceToolsTask points at the SBA service tool beside this assembly. It also compares the
 * registered command and arguments with the expected ones, so the caller can re-register the task
 * or save its signature.
 */
namespace Intel.SBA.PCHealthCenter.Common
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Intel.SBA.Common;
	using Intel.SBA.ConfigurationData;
	using Intel.SBA.Utils;

	public static class TasksFactory
	{
		public static HealthCenterTaskBase GetTask(TaskData taskData, ILogger logger)
		{
			// Every other type, including Custom and Isv, becomes a WindowsTaskSchedulerTask.
			if (taskData.TaskType == TaskType.ServiceTool)
			{
				return new ServiceToolsTask(taskData, logger);
			}
			return new WindowsTaskSchedulerTask(taskData, logger);
		}
	}

	///<summary>A Windows program (update, maintenance, backup), or a custom or ISV program, run by the Task Scheduler</summary>
	public class WindowsTaskSchedulerTask : HealthCenterTaskBase
	{
		/// <summary>
		/// Each entry holds the executable's file name followed by its single argument.
		/// </summary>
		private static readonly Dictionary<TaskType, string[]> WindowsPrograms = new Dictionary<TaskType, string[]>
		{
			{ TaskType.LibraryApi, new[] { "wuauclt.exe", "/detectnow" } },
			{ TaskType.WindowsTaskScheduler, new[] { "MSchedExe.exe", "Start" } },
			{ TaskType.WindowsBackup, new[] { "sdclt.exe", "/KICKOFF" } }
		};

		public WindowsTaskSchedulerTask(TaskData taskData, ILogger logger)
			: base(taskData, logger)
		{
		}

		protected override string ProgramPath
		{
			get
			{
				string[] program;
				// Example: WindowsBackup with SystemRoot C:\Windows gives
				// C:\Windows\System32\sdclt.exe. Types not in the map use the command stored in
				// the task data as given.
				return WindowsPrograms.TryGetValue(TaskType, out program) ? Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", program[0]) : TaskData.ExecutionCommand;
			}
		}

		protected override string ProgramArguments
		{
			get
			{
				string[] program;
				return WindowsPrograms.TryGetValue(TaskType, out program) ? program[1] : TaskData.ExecutionCommandArguments;
			}
		}

		public void UnScheduleTask()
		{
			_logger.Verbose("Deleting task " + Name);
			RootFolder.DeleteTask(TaskPath, 0);
		}
	}

	///<summary>The SBA service tool, beside this assembly, in the build for the machine's architecture</summary>
	public class ServiceToolsTask : HealthCenterTaskBase
	{
		public ServiceToolsTask(TaskData taskData, ILogger logger)
			: base(taskData, logger)
		{
		}

		protected override string ProgramPath
		{
			// On an x64 OS this is SBAServiceTool64.exe, otherwise SBAServiceTool.exe, both in the
			// folder that holds this assembly.
			get { return Path.Combine(Path.GetDirectoryName(typeof(ServiceToolsTask).Assembly.Location), WindowsVersion.Architecure == OsArchitecure.x64 ? "SBAServiceTool64.exe" : "SBAServiceTool.exe"); }
		}

		public bool IsActionConsistent
		{
			// This is an exact, case-sensitive string comparison, so the same path in different
			// letter case counts as inconsistent.
			get { return RegisteredExec("Command") == ProgramPath; }
		}

		public bool IsDeleteCacheConfigurationConsistent
		{
			// Null and empty count as equal: a registered task with no arguments matches task data
			// whose arguments are null.
			get { return (RegisteredExec("Arguments") ?? string.Empty) == (TaskData.ExecutionCommandArguments ?? string.Empty); }
		}

		public void UpdateTaskAction()
		{
			_logger.Verbose("Updating the program of task " + Name + " to " + ProgramPath);
			ScheduleTask();
		}

		public void UpdateTaskSignature()
		{
			SaveTaskSignDetails();
		}
	}
}
