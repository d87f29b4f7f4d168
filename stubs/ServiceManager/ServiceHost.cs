// Stand-in for the SBA service manager, the host program that loads PC Health Center: it composes the plug-in
// with MEF, hands it the services, and makes one call of its contracts for each command. For `run` it does what
// the Windows Task Scheduler does at a task's time, and for `isvadd` what an ISV application does with the ISV SDK.
namespace Intel.SBA.ServiceManager
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.ComponentModel.Composition.Hosting;
	using System.IO;
	using System.Linq;
	using System.ServiceProcess;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Intel.SBA.Common;
	using Intel.SBA.Common.Configuration;
	using Intel.SBA.Common.Contracts;
	using Intel.SBA.ConfigurationData;
	using Intel.SBA.IsvSdk.Common;
	using Intel.SBA.PCHealthCenter.Common;
	using Intel.SBA.PCHealthCenter.Service;
	using Intel.SBA.ServiceManager.Common.Contracts;
	using Intel.SBA.Utils;
	using IntelSba;
	using TaskScheduler;

	public class ServiceHost : IDisposable
	{
		public const string Usage = "usage: start | stop | schedule NAME TYPE FREQUENCY HH:MM DAY|- [COMMAND [ARGUMENTS]] | list | run NAME | power EVENT | timechange"
		                            + " | repair EVENTID SUBID | repairsettings | ignore EVENTID SEVERITY SUBID true|false | messages | isvadd GUID NAME FREQUENCY COMMAND [ARGUMENTS]"
		                            + " | isvregister GUID | isvunregister GUID | isvupdate GUID | export FILE | import FILE | unconfigure | recover | unprovisioned";
		private const string TasksFolder = @"\Intel(R) Small Business Advantage";
		private readonly TextWriter _output;
		private CompositionContainer _container;

		public ServiceHost(TextWriter output)
		{
			_output = output;
			SbaLogger.Instance.Init("PCHealth");
			Messages = new Messages(output);
			PowerManagement = new PowerManagement(output);
			ServiceCredentials = new ServiceCredentials();
		}

		public Messages Messages { get; private set; }
		public PowerManagement PowerManagement { get; private set; }
		public ServiceCredentials ServiceCredentials { get; private set; }
		public ServiceData ServiceData { get; private set; }

		///<summary>The plug-in's export of the contract T, composed when first asked for</summary>
		public T Get<T>()
		{
			if (_container == null)
			{
				ServiceData = ServiceData.Load();
				_container = new CompositionContainer(new AssemblyCatalog(typeof(IHealthCenter).Assembly));
				_container.ComposeExportedValue(ServiceData.HealthCenterData);
				_container.ComposeExportedValue(ServiceData.IsvHealthCenterData);
				_container.ComposeExportedValue<IMessages>(Messages);
				_container.ComposeExportedValue<ILogger>(SbaLogger.Instance);
				_container.ComposeExportedValue<IServiceCredentials>(ServiceCredentials);
				_container.ComposeExportedValue<IPowerManagement>(PowerManagement);
				_container.ComposeExportedValue<IServiceData>(ServiceData);
			}
			return _container.GetExportedValue<T>();
		}

		public void Execute(string line)
		{
			var args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
			try
			{
				if (args.Count > 0 && !Execute(args[0], args))
				{
					_output.WriteLine(Usage);
				}
			}
			catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
			{
				_output.WriteLine(Usage);
			}
			catch (Exception exception)
			{
				_output.WriteLine("error: " + exception.Message);
			}
		}

		private bool Execute(string command, List<string> args)
		{
			var arg = (Func<int, string>)(i => args.Count > i ? args[i] : null);
			switch (command + "/" + Math.Min(args.Count - 1, 2))
			{
				case "start/0":
					Get<IHealthCenter>().HealthCenterStart();
					_output.WriteLine("started; configuration " + Get<IHealthCenter>().ConfigurationStatus);
					break;
				case "stop/0":
					Get<IHealthCenter>().HealthCenterStop();
					ServiceData.Save();
					Dispose();
					_output.WriteLine("stopped");
					break;
				case "schedule/2":
					Schedule(args);
					break;
				case "list/0":
					List();
					break;
				case "run/1":
					Run(args[1]);
					break;
				case "power/1":
					Get<IApplication>().OnPowerEvent(Parse<PowerBroadcastStatus>(args[1]));
					break;
				case "timechange/0":
					Get<IOnTimeChange>().OnTimeChange(this, EventArgs.Empty);
					break;
				case "repair/1":
				case "repair/2":
					Get<IApplication>().Repair(Parse<MessagesId>(args[1]), arg(2));
					break;
				case "repairsettings/0":
					Get<IHealthCenter>().RepairHealthCenterSettings();
					break;
				case "ignore/2":
					var application = Get<IApplication>();
					application.IgnoreMessage(application.ApplicationId.ToString(), application.Name, (int)application.SeverityLevel, (int)Parse<MessagesId>(args[1]),
					                          (int)Parse<SeverityLevel>(args[2]), args[1], string.Empty, arg(3), bool.Parse(arg(4)));
					break;
				case "messages/0":
					Messages.Current.ForEach(message => _output.WriteLine(message));
					_output.WriteLine(Get<IApplication>().Name + " state: " + Get<IApplication>().SeverityLevel);
					break;
				case "isvadd/2":
					Get<IHealthCenter>();
					ServiceData.IsvHealthCenterData.TasksData.Add(new IsvTaskData { Guid = new Guid(args[1]).ToString(), Name = args[2], TaskFrequency = Parse<TaskFrequency>(arg(3)),
					                                                                ExecutionCommandPath = arg(4) ?? string.Empty, ExecutionCommandArguments = arg(5) });
					ServiceData.Save();
					break;
				case "isvregister/1":
					Get<IIsvApplication>().RegisterIsvApplication(new Guid(args[1]));
					break;
				case "isvunregister/1":
					Get<IIsvApplication>().UnregisterIsvApplication(new Guid(args[1]).ToString());
					break;
				case "isvupdate/1":
					Get<IIsvApplication>().UpdateIsvRegistration(new Guid(args[1]).ToString());
					break;
				case "export/1":
					Export(args[1]);
					break;
				case "import/1":
					Import(args[1]);
					break;
				case "unconfigure/0":
					Get<IUnconfigure>().Unconfigure();
					break;
				case "recover/0":
					Get<IUnconfigure>().Recover();
					break;
				case "unprovisioned/0":
					_output.WriteLine("still provisioned or cleaned up: " + HealthCenter.UnconfigureWhenMachineUnprovisioned());
					break;
				default:
					return false;
			}
			return true;
		}

		private static T Parse<T>(string value) where T : struct
		{
			T result;
			if (!Enum.TryParse(value, true, out result) || !Enum.IsDefined(typeof(T), result))
			{
				throw new FormatException(value);
			}
			return result;
		}

		private void Schedule(List<string> args)
		{
			var existing = Get<IHealthCenter>().EnumerateTasks().FirstOrDefault(task => task.Name == args[1]);
			int dayOfMonth;
			var taskData = new TaskData
			{
				Name = args[1],
				TaskType = Parse<TaskType>(args[2]),
				TaskFrequency = Parse<TaskFrequency>(args[3]),
				TimeOfDay = TimeSpan.Parse(args[4]),
				DayOfMonth = int.TryParse(args[5], out dayOfMonth) ? dayOfMonth : 1,
				DayOfWeek = args[5] == "-" || dayOfMonth > 0 ? DayOfWeek.Monday : Parse<DayOfWeek>(args[5]),
				ExecutionCommand = args.Count > 6 ? args[6] : null,
				ExecutionCommandArguments = args.Count > 7 ? args[7] : null,
				Guid = existing != null ? existing.TaskData.Guid : Guid.NewGuid().ToString(),
				IsPcHealthTask = true
			};
			Get<IHealthCenter>().ScheduelTask(taskData);
		}

		private void List()
		{
			var healthCenter = Get<IHealthCenter>();
			_output.WriteLine("configuration: " + healthCenter.ConfigurationStatus);
			foreach (var task in healthCenter.EnumerateTasks())
			{
				_output.WriteLine("{0}: {1}, {2} at {3:hh\\:mm}; next {4:yyyy-MM-dd HH:mm}, then every {5} days; enabled {6}; state {7}; last run {8:yyyy-MM-dd HH:mm:ss}, result {9}",
				                  task.Name, task.TaskType, task.TaskData.TaskFrequency, task.TimeOfDay, task.NextTimeScheduled, task.NextScheduleInterval,
				                  healthCenter.IsTaskEnabled(task.TaskData), task.State, task.LastTimeTaskRun, task.LastError);
			}

			List<AlarmClockSettings> alarmClocks;
			var status = SbaFwManagerFactory.Instance.GetAllAlarmClockSettings(ServiceCredentials.Credentials.FwCredentials, out alarmClocks);
			_output.WriteLine("firmware alarm clocks: " + (status != Status.Success ? status.ToString() : string.Join(", ", alarmClocks.Select(alarm =>
				string.Format("{0} at {1:yyyy-MM-dd HH:mm} UTC every {2}", alarm.Name, alarm.NextAlarmTime, alarm.AlarmInterval)))));
		}

		// what the Task Scheduler does at the task's time; waits for the run to end
		private void Run(string name)
		{
			var scheduler = new TaskSchedulerClass();
			scheduler.Connect(null, null, null, null);
			var folder = scheduler.GetFolder(TasksFolder);
			folder.GetTask(name).Run(null);
			IRegisteredTask task;
			while ((task = folder.GetTask(name)).State == _TASK_STATE.TASK_STATE_RUNNING)
			{
				Thread.Sleep(100);
			}
			_output.WriteLine(name + " ran; result " + task.LastTaskResult);
		}

		private void Export(string file)
		{
			var exporter = Get<IExporterImporter>();
			var data = (List<BaseTaskData>)exporter.ExportData();
			File.WriteAllText(file, StringSerializer.SerializeObject(data));
			_output.WriteLine("exported {0} tasks; {1} configured: {2}", data.Count, exporter.StatusDetails.Name, exporter.StatusDetails.IsConfigured);
		}

		private void Import(string file)
		{
			var exporter = Get<IExporterImporter>();
			var data = StringSerializer.DeserializeObject<List<BaseTaskData>>(File.ReadAllText(file));
			var signatures = HealthCenterTaskBase.SignaturesFile;
			_output.WriteLine("profile: " + exporter.CheckData(data));
			var error = exporter.CanImportData(data);
			if (error.Length == 0)
			{
				error = exporter.ImportData(data, null, new[] { File.Exists(signatures) ? File.ReadAllText(signatures) : null });
			}
			_output.WriteLine(error.Length == 0 ? "imported" : "not imported: " + error);
		}

		public void Dispose()
		{
			if (_container != null)
			{
				_container.Dispose();
				_container = null;
			}
		}
	}
}
